/*
 * Feeds refresh packets from the server into Com.Refresh.Process and checks the MesaStatus fields
 * and window labels they change. Spontaneous packets (flag true) and full refresh blocks (flag
 * false) are built from space-separated hex strings. Packets can also be injected through fixture
 * commands, which take the path that real server traffic takes. Each test starts from a fresh
 * MesaStatus, so the asserts see only the effects of that test's own packets. Some tests open
 * monitor, facilities or chat windows and read their controls on the UI thread through mesa.Ui.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Norrezo.MesaMP;
using Norrezo.MesaMP.Com32.Network;
using Norrezo.MesaMP.Monitoracao;
using Norrezo.MesaMP.Monitoracao.Chat;
using Norrezo.MesaMP.Operacao;
using Norrezo.PABX;
using Xunit;
using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

[Collection("Mesa")]
public class RefreshTests
{
    readonly MesaFixture mesa;
    MesaStatus S { get { return MesaStatus.Status; } }

    public RefreshTests(MesaFixture m)
    {
        mesa = m;
        m.Reset();
        // The status is replaced after Reset, so ring states, queues or flags left by other tests
        // in the collection cannot leak into these asserts.
        MesaStatus.Status = new MesaStatus();
    }

    /// <summary>
    /// Parses two-digit hex tokens separated by single spaces; "1A 03" gives {0x1A, 0x03}. A double
    /// space would produce an empty token, and Convert.ToByte would reject it.
    /// </summary>
    static byte[] B(string hex) { return hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray(); }
    static void Spont(string hex) { Com.Refresh.Process(B(hex), true); }
    static void Full(string hex) { Com.Refresh.Process(B(hex), false); }
    /// <summary>
    /// First waits a fixed 300 ms so the UI can apply the packet, then reads the label on the UI
    /// thread. A hidden label gives null, so the asserts can tell "not shown" apart from empty
    /// text.
    /// </summary>
    string Label(string name) { string t = null; MesaFixture.WaitFor(() => false, 300); mesa.Ui(() => t = mesa.Field<Label>(name).Visible ? mesa.Field<Label>(name).Text : null); return t; }

    [Fact]
    public void PacketsFromTheServerChangeTheStatusAndTheOpenMonitor()
    {
        MonitorKs ks = mesa.Open<MonitorKs>();
        string f = Helpers.TempDir() + "p.txt";
        // Each line of the file is one hex packet; the "packets" command feeds them to the console
        // as if they came from the server.
        File.WriteAllText(f, "20 03 00 01 00 02\n1F 00 03 07 00 04\n");
        mesa.Command("packets " + f);
        Assert.True(MesaFixture.WaitFor(() => S.Ramais[1].Estado == EstadosDraw.TocandoRing && S.Ramais[4].Estado == EstadosDraw.Ausente));
        Color c = Color.Empty;
        // The wait gives the monitor time to repaint before it is drawn to a bitmap.
        MesaFixture.WaitFor(() => false, 500);
        mesa.Ui(() => {
            Bitmap b = new Bitmap(ks.ClientSize.Width, ks.ClientSize.Height);
            ks.DrawToBitmap(b, new Rectangle(Point.Empty, ks.ClientSize));
            // The sampled pixel has to be painted in the ringing colour for the extension that the
            // first packet set ringing.
            c = b.GetPixel(110 + 60, 30);
            ks.Close();
        });
        Assert.Equal(Monitor.Cor(EstadosDraw.TocandoRing).ToArgb(), c.ToArgb());
    }

    [Fact]
    public void EachRecordConsumesItsLengthSoTheNextStaysAligned()
    {
        // This spontaneous record carries more than one entry. It must consume exactly its length,
        // or the records after it would be misread and the asserts on later ports would fail.
        Spont("04 00 01 01 00 02 01");
        // Each full-refresh block is preceded by a two-byte big-endian length: here 5 bytes, then
        // 7.
        Full("00 05 04 00 03 00 04 00 07 0A 00 05 01 00 00 00");
        Spont("02 00 01 FF FF 00 02 00 01");
        Spont("22 00 00 FF 02 39 39 00 01 FF 00 00 02 02 00");
        Assert.True(S.Ramais[2].Estacionado && S.Ramais[3].Estacionado && S.Ramais[4].Estacionado);
        Assert.True(S.Ramais[5].Rechamada);
        Assert.False(S.Ramais[0].Rechamada);
        Assert.Equal(EstadosDraw.OcupadoEsperaLivre, S.Ramais[1].Estado);
        Assert.Equal(EstadosDraw.OcupadoEsperaOcupada, S.Ramais[2].Estado);
        Assert.Equal("99", S.SBina[0].Idc);
        Assert.Equal("", S.SBina[1].Idc);
        Assert.Equal(2, S.SBina[2].SipIntegrado);
    }

    [Fact]
    public void IdleStateFollowsTheFlagPriorityButKeepsHoldStates()
    {
        // Records start with a command byte, then a two-byte extension number and a flag byte.
        // This pair sets two flags on extension 1, and the asserts show that Ausente then wins the
        // idle state.
        Spont("07 00 01 01 00 03 01");
        Spont("05 00 01 01 00 03 01");
        Assert.Equal(EstadosDraw.Ausente, S.Ramais[1].Estado);
        // Clearing the absence flag exposes the next flag in priority order, ComSigame, instead of
        // going back to Livre.
        Spont("07 00 01 00");
        Assert.Equal(EstadosDraw.ComSigame, S.Ramais[1].Estado);
        Spont("01 00 02");
        Spont("05 00 02 01");
        Assert.Equal(EstadosDraw.OcupadoEsperaLivre, S.Ramais[2].Estado);
        // Setting the park flag does not replace a hold state that has already been shown.
        Spont("04 00 02 01");
        Assert.Equal(EstadosDraw.OcupadoEsperaLivre, S.Ramais[2].Estado);
        Spont("04 00 02 00");
        Spont("04 00 04 01");
        Assert.Equal(EstadosDraw.Estacionado, S.Ramais[4].Estado);
        Spont("04 00 04 00");
        Assert.Equal(EstadosDraw.Livre, S.Ramais[4].Estado);
        // Once the hold ends, extension 2 goes back to the ComSigame state that was set earlier.
        Spont("00 00 02");
        Assert.Equal(EstadosDraw.ComSigame, S.Ramais[2].Estado);
    }

    [Fact]
    public void RingNoticeNamesTheCallerAndTheCallListKeepsIt()
    {
        // The caller's extension name from the configuration is added to the ring text, and the
        // caller's photo is loaded.
        Spont("03 00 00 00 01");
        Assert.Equal("Sendo chamado por ramal 201 (Portaria)", Label("ring"));
        mesa.Ui(() => Assert.NotNull(mesa.Field<PictureBox>("foto").Image));
        // A caller-ID record for a trunk: a 0A length byte, then ten digit bytes. The ring that
        // follows shows these digits with the trunk's directory name.
        Spont("22 00 02 FF 0A 31 31 33 33 33 33 34 34 34 34");
        Spont("03 00 00 00 86");
        Assert.Equal("Sendo chamado por tronco 3 (1133334444 - Fornecedor)", Label("ring"));
        // The call list keeps the trunk number and the digits.
        Assert.Equal("T3 1133334444", Norrezo.MesaMP.Monitoracao.LigList.LigList.Ligacoes.Last().Quem);
        // Special values in the caller slot give fixed texts in place of a caller description.
        Spont("03 00 00 FF FD");
        Assert.Equal("Rechamada", Label("ring"));
        Spont("03 00 00 FF FB");
        Assert.Equal("Chamada de conferência", Label("ring"));
        // The same conference ring aimed at extension 1 also sets that extension's state to
        // TocandoRing.
        Spont("03 00 01 FF FB");
        Assert.Equal("Chamada de conferência", Label("ring"));
        Assert.Equal(EstadosDraw.TocandoRing, S.Ramais[1].Estado);
    }

    [Fact]
    public void QueueOfThisConsoleFillsItsSlotsAndPadsTheRest()
    {
        // A queue record for console 0, this console. The queued ports fill the first slots of
        // FilaAT, the remaining slots are padded up to index 19 with 0xFFFF, and the attendant
        // extension is marked Atendedor.
        Spont("18 00 00 00 03 FF FF FF FF 00 04 00 05");
        Assert.True(S.Ramais[3].Atendedor);
        Assert.Equal(new[] { 4, 5, 0xFFFF }, new[] { S.FilaAT[0].Porta, S.FilaAT[1].Porta, S.FilaAT[19].Porta });
        Assert.Equal(5, S.FilaTotal[0].Fila[1]);
        // A record for console 1 must leave this console's slots and attendant flags alone.
        Spont("18 00 01 00 02 FF FF FF FF 00 07");
        Assert.Equal(0xFFFF, S.FilaAT[2].Porta);
        Assert.False(S.Ramais[2].Atendedor);
    }

    [Fact]
    public void ServiceModeAndAlarmBitsReachTheIndicatorsAndFacilities()
    {
        Facilidades f = mesa.Open<Facilidades>();
        // The mode byte updates the status flags, the service indicator label and the open
        // facilities window.
        Spont("1A 00");
        Assert.True(S.ServicoNoturno);
        Assert.False(S.ServicoAutomatico);
        Assert.Equal("Serviço noturno", Label("servico"));
        string t = null;
        mesa.Ui(() => t = f.Controls[0].Text);
        Assert.Contains("Serviço: noturno", t);
        Spont("1A 03");
        Assert.False(S.ServicoNoturno);
        Assert.True(S.ServicoAutomatico);
        Assert.Equal("Serviço diurno (automático)", Label("servico"));
        mesa.Ui(() => f.Close());

        // The alarm bits switch individual indicators: 03 shows the battery warning, and the next
        // record hides it and shows the billing buffer label.
        Spont("2A 03");
        Assert.Equal("Bateria a meia carga", Label("bateria"));
        Assert.Null(Label("bufBil"));
        Spont("2A 11 00 00 04");
        Assert.Null(Label("bateria"));
        Assert.NotNull(Label("bufBil"));
    }

    [Fact]
    public void RegistrationPortsFallInExtensionSipAndOperatorRanges()
    {
        // Port/state pairs. The asserts expect 0x0005 to stay an unregistered extension, 0x0085 to
        // land on SipIntegrado[1] and 0x00C5 on OpRegistrar[1].
        Spont("2D 00 05 00 00 85 01 00 C5 01");
        Assert.Equal(MesaStatus.RegistroStatus.NaoRegistrado, S.Ramais[5].Registrado);
        Assert.Equal(EstadosDraw.Registrado, S.SipIntegrado[1].Estado);
        Assert.Equal(EstadosDraw.Registrado, S.OpRegistrar[1].Estado);
    }

    [Fact]
    public void UnknownCommandSkipsItsBlockAndUpdatesWaitForTheOpening()
    {
        Spont("03 00 02 00 01");
        // The length prefix of 3 lets the parser skip the unknown 0x32 block and still apply the
        // next block, which returns extension 2 to Livre.
        Full("00 03 32 AA BB 00 03 00 00 02");
        Assert.Equal(EstadosDraw.Livre, S.Ramais[2].Estado);
        // While the opening is unfinished, spontaneous updates are not applied, so the absence
        // flag stays clear.
        Com.FimInicializa = false;
        Spont("07 00 01 01");
        Com.FimInicializa = true;
        Assert.False(S.Ramais[1].Ausente);
    }

    [Fact]
    public void ChangedConfigurationIsAskedForAgainAndClientDataSetsTheFlags()
    {
        MesaStatus antes = S;
        File.Delete(Norrezo.MesaMP.Config.Profile.Path + "data/e2prom.xml");
        // This record makes the console fetch the configuration again and rebuild the status. The
        // EEPROM file deleted just before must then reappear.
        Spont("1D");
        Assert.True(MesaFixture.WaitFor(() => S != antes && Com.FimInicializa));
        Assert.True(File.Exists(Norrezo.MesaMP.Config.Profile.Path + "data/e2prom.xml"));

        Chat c = mesa.Open<Chat>();
        ToolStripMenuItem chat = mesa.Field<ToolStripMenuItem>("chat"), bilhetes = mesa.Field<ToolStripMenuItem>("bilhetes");
        // The flag characters of clientdata set the chat, billing, private billing and right-click
        // options. Turning chat off also closes any open chat window.
        mesa.Command("clientdata  //");
        Assert.True(MesaFixture.WaitFor(() => !NetworkClient.EnableChat && c.IsDisposed));
        Assert.True(!NetworkClient.Bilhetagem && !NetworkClient.BilPriv && !NetworkClient.ClickDireita);
        // Chat off: an incoming message opens no window; neither menu item can be used.
        Chat.ReceiveMessage(1, "Olá");
        bool usavel = true;
        Assert.False(MesaFixture.WaitFor(() => mesa.Mesa.OpenWindows.OfType<Chat>().Any(), 1000));
        mesa.Ui(() => usavel = chat.Enabled || bilhetes.Enabled);
        Assert.False(usavel);
        mesa.Command("clientdata =\\\\");
        Assert.True(MesaFixture.WaitFor(() => NetworkClient.EnableChat && NetworkClient.ClickDireita));
        Assert.True(MesaFixture.WaitFor(() => { mesa.Ui(() => usavel = chat.Enabled && bilhetes.Enabled); return usavel; }));
    }

    [Fact]
    public void SavedStatusSentByTheServerReplacesTheStatusAndReplaysTheQueue()
    {
        S.SBina[3] = new IdcString("5551234", 2);
        S.FilaTotal[0].Quem = 0;
        S.FilaTotal[0].Fila[0] = 7;
        S.Ramais[4].Estado = EstadosDraw.Conferencia;
        // The saved file is moved away, so that only the copy the "refresh" command loads can
        // supply these values.
        MesaStatus.Save();
        string f = Helpers.TempDir() + "refr.xml";
        File.Move(MesaStatus.FileName, f);
        MesaStatus antes = S;
        mesa.Command("refresh " + f);
        Assert.True(MesaFixture.WaitFor(() => S != antes));
        Assert.Equal("5551234", S.SBina[3].Idc);
        Assert.Equal(EstadosDraw.Conferencia, S.Ramais[4].Estado);
        // The queue is replayed from FilaTotal into this console's FilaAT after the status is
        // replaced, so this check waits on its own.
        Assert.True(MesaFixture.WaitFor(() => S.FilaAT[0].Porta == 7));
        // The console deletes its saved status file once it has taken over the refreshed one.
        Assert.True(MesaFixture.WaitFor(() => !File.Exists(MesaStatus.FileName)));
    }
}
