/*
 * Tests the console chat. A second console connects over a ClientSocket, logs on, and sends a
 * message that opens the Chat window. It then receives the window's reply and drops out of the
 * peer list on disconnect. A second test checks the Encode/Decode round trip and peer list upkeep.
 * Chat's private static peers dictionary is read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Norrezo.MesaMP.Com32.Network;
using Norrezo.MesaMP.Com32.Sockets;
using Norrezo.MesaMP.Monitoracao.Chat;
using Updater;
using Xunit;
using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

[Collection("Mesa")]
public class ChatTests
{
    readonly MesaFixture mesa;
    public ChatTests(MesaFixture m) { mesa = m; m.Reset(); }

    static Dictionary<int, Estado> Peers
    {
        // Found by its field name, so renaming peers breaks these tests.
        get { return (Dictionary<int, Estado>)typeof(Chat).GetField("peers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
    }

    static byte[] Payload(int destiny, int source, Estado e, string msg)
    {
        byte[] m = Encoding.UTF8.GetBytes(msg);
        // Destiny and source are two bytes each, high byte first. Then come the state byte, a zero
        // byte, a one-byte length and the UTF-8 text. "Olá, mesa" is 10 bytes, since á takes two.
        return new byte[] { (byte)(destiny >> 8), (byte)destiny, (byte)(source >> 8), (byte)source, (byte)e, 0, (byte)m.Length }.Concat(m).ToArray();
    }

    [Fact]
    public void ConsolesExchangeMessagesThroughTheServer()
    {
        // A second console, opened on the stand-in with the program's own framing.
        var got = new List<NetProt>();
        ClientSocket s = new ClientSocket();
        // Connect returns 0 on success.
        Assert.Equal(0, s.Connect("127.0.0.1", mesa.Port));
        NetProt p = new NetProt(s);
        int port = -1;
        // The handler runs on the network thread, so got is locked. The Setup reply's Info[1]
        // becomes this console's port, which then serves as its chat source.
        p.OnNetworkPacket += d => { lock (got) got.Add(d); if (d.Tipo == NetworkProtocol.Open && d.Id == (byte)NetProtOpen.Setup) port = d.Info[1]; };
        // BeginFiles is what makes the server answer with Setup.
        p.Send(NetworkProtocol.Open, (byte)NetProtOpen.BeginFiles);
        Assert.True(MesaFixture.WaitFor(() => port > 0));
        p.Send(NetworkProtocol.Chat, (byte)NetProtChat.Logon, Payload(0xFFFF, port, Estado.Ausente, ""));
        // Logon adds the port to peers with the state it sent.
        Assert.True(MesaFixture.WaitFor(() => Peers.ContainsKey(port) && Peers[port] == Estado.Ausente));

        p.Send(NetworkProtocol.Chat, (byte)NetProtChat.Message, Payload(0, port, Estado.Ausente, "Olá, mesa"));
        Chat janela = null;
        Assert.True(MesaFixture.WaitFor(() => (janela = mesa.Mesa.OpenWindows.OfType<Chat>().FirstOrDefault()) != null));
        string conversa = null;
        Assert.True(MesaFixture.WaitFor(() => { mesa.Ui(() => conversa = janela.Controls.OfType<TextBox>().First(t => t.ReadOnly).Text); return conversa.Contains("Olá, mesa"); }));

        mesa.Ui(() => {
            ListBox l = janela.Controls.OfType<ListBox>().First();
            // List items are pairs of port and name; the one for this console's port is selected.
            l.SelectedIndex = l.Items.Cast<KeyValuePair<int, string>>().ToList().FindIndex(i => i.Key == port);
            janela.Controls.OfType<TextBox>().First(t => !t.ReadOnly && !t.Multiline).Text = "Pois não";
            // Calls the private parameterless Envia, the send step, by reflection.
            typeof(Chat).GetMethod("Envia", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(janela, null);
        });
        Assert.True(MesaFixture.WaitFor(() => { lock (got) return got.Any(d => d.Tipo == NetworkProtocol.Chat && d.Id == (byte)NetProtChat.Message); }));
        NetProt msg;
        lock (got) msg = got.Last(d => d.Tipo == NetworkProtocol.Chat);
        Chat.DecodedData r = Chat.Decode(msg.Info);
        Assert.Equal("Pois não", r.message);
        // Replies carry the console's own QuemSouEu as source.
        Assert.Equal(Com.QuemSouEu, r.source);

        s.Disconnect();
        // Disconnecting must remove the peer.
        Assert.True(MesaFixture.WaitFor(() => !Peers.ContainsKey(port)));
        mesa.Ui(() => janela.Close());
    }

    [Fact]
    public void PayloadRoundTripsAndThePeerListFollowsAddUpdateRemove()
    {
        // Encode fills the source with QuemSouEu itself. When no blob is given, Decode returns an
        // empty one, not null.
        Chat.DecodedData d = Chat.Decode(Chat.Encode(7, Estado.Ocupado, "ção", new byte[] { 1, 2, 3 }));
        Assert.Equal(7, d.destiny);
        Assert.Equal(Com.QuemSouEu, d.source);
        Assert.Equal(Estado.Ocupado, d.estado);
        Assert.Equal("ção", d.message);
        Assert.Equal(new byte[] { 1, 2, 3 }, d.blob);
        Assert.Empty(Chat.Decode(Chat.Encode(0xFFFF, Estado.Disponivel)).blob);

        Chat.AddPeer(40, Estado.Disponivel);
        Chat.UpdatePeerStatus(40, Estado.Ausente);
        Assert.Equal(Estado.Ausente, Peers[40]);
        Chat.RemovePeer(40);
        Assert.False(Peers.ContainsKey(40));
        // Nome pairs the extension number with the directory name from the fixture's profile.
        Assert.Equal("201 Portaria", Chat.Nome(1));
    }
}
