/*
 * Exercises how the console opens its session with the server and how its network layer frames
 * data. The tests run against a shared MesaFixture, which drives a stub server, the running
 * console and its profile files. They check the loaded status after the opening handshake,
 * reconnection after the server drops, and how refusals close the link. Other tests talk to
 * ClientSocket, NetProt and NetworkClient over a loopback TcpListener, and they reach private
 * methods through reflection. The last test parses the fixture's EEPROM XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Norrezo.MesaMP.Com32.Network;
using Norrezo.MesaMP.Com32.Sockets;
using Norrezo.MesaMP.Config;
using Norrezo.MesaMP.Eeprom;
using Norrezo.MesaMP.Monitoracao;
using Norrezo.PABX;
using Updater;
using Xunit;
using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

/// <summary>
/// Every class in the "Mesa" collection shares one MesaFixture, and xUnit never runs tests in the
/// same collection in parallel, so the tests can rely on the console's static state.
/// </summary>
[Collection("Mesa")]
public class MesaOpeningTests
{
    readonly MesaFixture mesa;
    /// <summary>
    /// Reset runs before each test, so no test depends on state left behind by the one before it.
    /// </summary>
    public MesaOpeningTests(MesaFixture m) { mesa = m; m.Reset(); }

    [Fact]
    public void OpeningLoadsTheServersConfigurationIntoTheStatus()
    {
        // The console's own id is 0 after opening; the frame that Send writes later carries this
        // value in its third byte.
        Assert.Equal(0, Com.QuemSouEu);
        Assert.Equal("200", Configuracao.Comunicacao.Ramal);
        Assert.True(NetworkClient.Bilhetagem && NetworkClient.BilPriv && NetworkClient.ClickDireita && NetworkClient.EnableChat);
        Assert.True(File.Exists(Profile.Path + "data/e2prom.xml"));
        MesaStatus s = MesaStatus.Status;
        // One status entry exists for every extension of the configured model, whether or not the
        // EEPROM enables it; the disabled ones read None, as index 6 does.
        Assert.Equal(Vals.NRamaisTotal, s.Ramais.Ramal.Length);
        Assert.Equal(EstadosDraw.Livre, s.Ramais[32].Estado);
        Assert.Equal(EstadosDraw.None, s.Ramais[6].Estado);
        Assert.Equal(MesaStatus.RegistroStatus.NaoRegistrado, s.Ramais[33].Registrado);
        Assert.Equal(EstadosDraw.trLivre, s.Troncos[0].Estado);
        Assert.Equal(EstadosDraw.None, s.Troncos[3].Estado);
        Assert.Equal(EstadosDraw.trLivreLP, s.Troncos[4].Estado);
        Assert.Equal(EstadosDraw.None, s.Troncos[96 - 1].Estado);
        Assert.Equal(new[] { EstadosDraw.Livre, EstadosDraw.Livre, EstadosDraw.Livre, EstadosDraw.Livre, EstadosDraw.None },
            new[] { s.Grupos[0].Estado, s.Grupos[1].Estado, s.Grupos[2].Estado, s.Grupos[3].Estado, s.Grupos[4].Estado });
        Assert.Equal(new[] { EstadosDraw.trLivre, EstadosDraw.trLivre, EstadosDraw.trLivre, EstadosDraw.None },
            new[] { s.Feixes[0].Estado, s.Feixes[1].Estado, s.Feixes[2].Estado, s.Feixes[3].Estado });
        Assert.Equal(EstadosDraw.Ausente, s.SipIntegrado[0].Estado);
        Assert.StartsWith("Conectado: 200", mesa.Field<System.Windows.Forms.Label>("conexao").Text);
    }

    [Fact]
    public void ConsoleReconnectsAfterTheServerDrops()
    {
        mesa.StopServer();
        // Stopping the stub has to clear FimInicializa within 5 s. The longer 15 s wait that
        // follows covers the console's retry plus the whole opening exchange.
        Assert.True(MesaFixture.WaitFor(() => !Com.FimInicializa, 5000));
        mesa.StartServer();
        Assert.True(MesaFixture.WaitFor(() => Com.FimInicializa, 15000));
    }

    [Fact]
    public void RefusalAndAnotherModelCloseTheConnectionWithTheirMessages()
    {
        try
        {
            // Each pair holds a stub option and the message the console must show when it closes
            // the link: a plain refusal, and a server that reports another model.
            foreach (var c in new[] { new[] { "reject=true", Norrezo.MesaMP.Resource.connRefused }, new[] { "model=v", Norrezo.MesaMP.Resource.ErroMesaId } })
            {
                mesa.StopServer();
                Assert.True(MesaFixture.WaitFor(() => !Com.FimInicializa));
                // The result is thrown away here so that messages from earlier steps are cleared
                // and only this attempt's messages are checked below.
                mesa.CloseMessages();
                mesa.StartServer(c[0]);
                Com.Open();
                string[] m = null;
                Assert.True(MesaFixture.WaitFor(() => (m = mesa.CloseMessages()).Length > 0, 15000));
                Assert.Contains(c[1], m);
                // After a refused or mismatched opening the session must stay uninitialised.
                Assert.False(Com.FimInicializa);
            }
        }
        finally
        {
            // Whatever failed, the normal stub is restarted and the fixture reset, so later tests
            // in the collection find an open session.
            mesa.StopServer();
            mesa.StartServer();
            mesa.Reset();
        }
    }

    /// <summary>
    /// Calls a private instance or static method by name. It unwraps TargetInvocationException so
    /// that the asserts and Assert.Throws see the real exception.
    /// </summary>
    static object Private(object o, string name, params object[] args)
    {
        try { return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    [Fact]
    public void NetProtDecodesSplitFramesDropsBadTailsAndSendsItsLayout()
    {
        // Port 0 lets the OS pick a free loopback port; LocalEndpoint then gives the port to
        // connect to.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        ClientSocket c = new ClientSocket();
        Assert.Equal(0, c.Connect("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port));
        NetworkStream s = l.AcceptTcpClient().GetStream();
        NetProt p = new NetProt(c);
        var got = new List<byte[]>();
        // Each decoded packet adds two entries: the header bytes {Tipo, Id, Endereco} and then the
        // payload. Two good frames therefore give Count == 4.
        p.OnNetworkPacket += d => { got.Add(new byte[] { (byte)d.Tipo, d.Id, (byte)d.Endereco }); got.Add(d.Info); };
        // A frame is laid out as 0x5A, 0, Endereco, Tipo, Id, a two-byte big-endian length, the
        // payload and 0xA5. This write stops after the Id, so the decoder has to keep the partial
        // frame across reads.
        s.Write(new byte[] { 0x5A, 0, 7, 4, 1 }, 0, 5);
        Thread.Sleep(100);
        // This write completes frame one (length 1, payload 9, tail 0xA5). Next comes a frame
        // whose tail is 0x00, which must be dropped. The last is a complete frame with Tipo 2, Id
        // 6 and length 0, which yields an empty Info.
        s.Write(new byte[] { 0, 1, 9, 0xA5, 0x5A, 0, 0, 4, 1, 0, 1, 9, 0x00, 0x5A, 0, 0, 2, 6, 0, 0, 0xA5 }, 0, 21);
        Assert.True(MesaFixture.WaitFor(() => got.Count == 4, 3000));
        Assert.Equal(new byte[] { 4, 1, 7 }, got[0]);
        Assert.Equal(new byte[] { 9 }, got[1]);
        Assert.Equal(new byte[] { 2, 6, 0 }, got[2]);
        Assert.Empty(got[3]);

        p.Send(NetworkProtocol.Chat, 3, new byte[] { 1, 2 });
        byte[] b = new byte[10];
        s.Read(b, 0, 10);
        // Send writes the same layout, with the console's id in the address slot. Chat goes out as
        // type byte 5 and Id 3, followed by length 0,2, payload 1,2 and the tail.
        Assert.Equal(new byte[] { 0x5A, 0, (byte)Com.QuemSouEu, 5, 3, 0, 2, 1, 2, 0xA5 }, b);
        c.Disconnect();
    }

    [Fact]
    public void ReceivedFilesStayInTheProfile()
    {
        // A relative name resolves to a full path under the profile folder.
        Assert.Equal(Path.GetFullPath(Profile.Path + "data/x.xml"), Private(new NetworkClient(), "ResolveReceivedFile", "data/x.xml"));
        // A name that climbs out of the profile yields null rather than a path.
        Assert.Null(Private(new NetworkClient(), "ResolveReceivedFile", "../x.xml"));
    }

    [Fact]
    public void VersionInfoAcceptsOnlyTheCharacterOfTheConfiguredModel()
    {
        // Each model is paired with the first character it accepts in the VersionInfo payload. The
        // server is expected to send the configured model's character, followed by the version
        // text.
        var table = new Dictionary<Model, char> {
            { Model.XIP230, 'v' }, { Model.XIP220GIGA, 'g' }, { Model.XIP220GIGAL, 'G' }, { Model.XIP270, 'V' },
            { Model.XIP500, 'x' }, { Model.XIP220, 'X' }, { Model.XIP240, 'n' }, { Model.XT100, 'i' },
            { Model.XT160, 'I' }, { Model.XT320, 's' }, { Model.XIP230LITE, 'N' }, { Model.XIP220LITE, 'L' },
            { Model.XIP220GSMLITE, 's' }, { Model.XIP220GSM, 'S' } };
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        ClientSocket c = new ClientSocket();
        c.Connect("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port);
        NetworkStream s = l.AcceptTcpClient().GetStream();
        NetworkClient n = new NetworkClient();
        // The private prot field is given a NetProt on the test socket, so the replies from
        // ProcessOpen can be read back from the listener side.
        typeof(NetworkClient).GetField("prot", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(n, new NetProt(c));
        try
        {
            foreach (var m in table)
            {
                // Vals.Update switches the configured model before each payload is fed in, so the
                // matching character is accepted every time.
                Vals.Update(m.Key);
                Private(n, "ProcessOpen", (byte)NetProtOpen.VersionInfo, Encoding.ASCII.GetBytes(m.Value + "5.4.4"));
                byte[] b = new byte[8];
                s.Read(b, 0, 8);
                // Byte 4 of a frame is the Id; an accepted version makes the console answer with
                // BeginFiles.
                Assert.Equal((byte)NetProtOpen.BeginFiles, b[4]);
            }
        }
        finally { Vals.Update(Model.XIP220); c.Disconnect(); }
    }

    [Fact]
    public void EepromSectionsParse()
    {
        // The parse uses the fixture's own copy of e2prom.xml, not the profile copy that the
        // server sends.
        Eeprom e = new Eeprom(Path.Combine(mesa.Files, "data", "e2prom.xml"));
        Assert.Equal("300", e.NumFlex.GetNum(32));
        Assert.Equal("", e.NumFlex.GetNum(10));
        // A number that is not in the flexible numbering table gives the 0xFFFF index.
        Assert.Equal(0xFFFF, e.NumFlex.GetIndex("999"));
        Assert.True(e.Troncos.CheckTrAnalog(0));
        Assert.False(e.Troncos.CheckTrAnalog(4));
        Assert.True(e.TroncoDigital.CheckTrDig(33));
        Assert.True(e.Troncos.CheckTrCel(35));
        Assert.False(e.Troncos.CheckTrCel(3));
        Assert.True(e.Troncos.CheckTrVoIP(36));
        Assert.False(e.Troncos.CheckTrVoIP(35));
        Assert.False(e.Troncos.CheckTrAnalog(40));
        Assert.Equal(96, e.Placas.GetTroncosTotal());
        Assert.Equal(1, e.Ramais["203"].GrupoDIU);
        Assert.Equal(2, e.Ramais["205"].Grupo);
        Assert.Equal("Vendas", e.CodConta[1].Nome);
        Assert.Equal("201", e.Feixes[0].RamNoturno);
        Assert.Contains("301", e.Proxy.ProxyList);
        Assert.Equal("Cliente VIP", e.Agenda.AgendaIndividual[0][0].Nome);
        Assert.Equal("5511988887777", e.Agenda.AgendaGlobal[1].AgendaCPCT);

        // Four <a> elements, read one at a time, test GetDashOrNum's result for each type
        // attribute against the kind of number the caller asked for.
        var r = System.Xml.XmlReader.Create(new StringReader("<r><a type=\"group\">3</a><a type=\"line\">7</a><a type=\"ext\">201</a><a type=\"ext\">201</a></r>"));
        r.ReadToFollowing("a");
        // A group under gdnRamGrp comes back as "G" plus its number. A line under the same kind
        // comes back empty.
        Assert.Equal("G3", Util.GetDashOrNum(r, Util.gdnTipo.gdnRamGrp, e));
        r.ReadToFollowing("a");
        Assert.Equal("", Util.GetDashOrNum(r, Util.gdnTipo.gdnRamGrp, e));
        r.ReadToFollowing("a");
        Assert.Equal("201", Util.GetDashOrNum(r, Util.gdnTipo.gdnRamal, e));
        r.ReadToFollowing("a");
        // An extension asked for as a trunk number gives an empty string.
        Assert.Equal("", Util.GetDashOrNum(r, Util.gdnTipo.gdnTronco, e));
    }
}
