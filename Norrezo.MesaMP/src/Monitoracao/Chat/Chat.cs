/*
 * Runs console-to-console chat through the server: a window that shows and sends messages, plus
 * static state that every window shares. Network handlers call the static peer and receive
 * methods, which update the peer map or the transcript under locks. They then queue a redraw on
 * the main window's UI thread, and an incoming line can open a new window. Outgoing traffic always
 * goes through Encode and Com.Network.Send. Decode reads the same layout back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Norrezo.MesaMP.Agenda;
using Norrezo.MesaMP.Com32.Network;
using Norrezo.MesaMP.Config;
using Norrezo.MesaMP.Eeprom;
using Updater;
using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

namespace Norrezo.MesaMP.Monitoracao.Chat
{
    /// <summary>
    /// Sent as one byte of the payload, and Decode casts any received byte back into this enum,
    /// whether or not it is one of the three values.
    /// </summary>
    public enum Estado { Disponivel, Ocupado, Ausente }

    /// <summary>
    /// Chat between consoles through the server. Peers are consoles by their port; the payload of
    /// every chat message is destiny (2), source (2), state (1), text length (2), text (UTF-8),
    /// then the blob to the end.
    /// </summary>
    public class Chat : Form
    {
        public class DecodedData
        {
            public int destiny, source;
            public Estado estado;
            public byte[] blob;
            public string message;
        }

        /// <summary>
        /// Maps a peer's port to its last reported state and supplies the list box rows. The lock
        /// on this dictionary also guards blobs.
        /// </summary>
        private static readonly Dictionary<int, Estado> peers = new Dictionary<int, Estado>();
        private static readonly Dictionary<int, byte[]> blobs = new Dictionary<int, byte[]>();
        /// <summary>
        /// Holds the transcript for every window, so a reopened window shows the whole history.
        /// Appends lock on the builder itself.
        /// </summary>
        private static readonly StringBuilder conversa = new StringBuilder();

        /// <summary>
        /// Items are KeyValuePair&lt;int, string&gt; of port and display text, and Peer relies on
        /// that type.
        /// </summary>
        private readonly ListBox lista;
        private readonly TextBox texto, entrada;
        private readonly ComboBox estado;

        public Chat()
        {
            Text = "Chat";
            ClientSize = new Size(480, 300);
            lista = new ListBox { Dock = DockStyle.Left, Width = 160 };
            estado = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            estado.Items.AddRange(new object[] { Estado.Disponivel, Estado.Ocupado, Estado.Ausente });
            // The initial selection is set before the handler below is attached, so opening the
            // window broadcasts no status.
            estado.SelectedItem = Configuracao.Chat.Estado;
            estado.SelectedIndexChanged += (s, e) => {
                Configuracao.Chat.Estado = (Estado)estado.SelectedItem;
                // The state is saved first because Envia encodes Configuracao.Chat.Estado.
                // Swapping the two lines would broadcast the old state to destination 0xFFFF.
                Envia(NetProtChat.UpdateStatus, 0xFFFF, string.Empty);
            };
            texto = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            entrada = new TextBox { Dock = DockStyle.Bottom };
            entrada.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Envia(); };
            Button convida = new Button { Dock = DockStyle.Bottom, Text = MonitorResource.ch_Start };
            convida.Click += (s, e) => { if (Peer >= 0) Envia(NetProtChat.Invite, Peer, string.Empty); };
            Controls.Add(texto);
            Controls.Add(entrada);
            Controls.Add(convida);
            Controls.Add(estado);
            Controls.Add(lista);
            Load += (s, e) => Atualiza();
            FormClosed += (s, e) => { if (Peer >= 0) Envia(NetProtChat.Bye, Peer, string.Empty); };
        }

        /// <summary>
        /// Returns -1 when no peer is selected, otherwise the selected port.
        /// </summary>
        private int Peer
        {
            get { return lista.SelectedItem == null ? -1 : ((KeyValuePair<int, string>)lista.SelectedItem).Key; }
        }

        private void Envia()
        {
            if (Peer < 0 || entrada.Text.Length == 0) return;
            Envia(NetProtChat.Message, Peer, entrada.Text);
            // The own line is echoed locally with this console's extension, because only the peer
            // receives it over the network.
            Escreve(Configuracao.Comunicacao.Ramal + ": " + entrada.Text);
            entrada.Clear();
            Atualiza();
        }

        /// <summary>
        /// Every packet carries the current state, so each message also reports status.
        /// </summary>
        private static void Envia(NetProtChat tipo, int destino, string mensagem)
        {
            Com.Network.Send(NetworkProtocol.Chat, (byte)tipo, Encode(destino, Configuracao.Chat.Estado, mensagem));
        }

        private void Atualiza()
        {
            object sel = lista.SelectedItem;
            lista.Items.Clear();
            lista.DisplayMember = "Value";
            lock (peers)
                foreach (KeyValuePair<int, Estado> p in peers)
                    lista.Items.Add(new KeyValuePair<int, string>(p.Key, Nome(p.Key) + " (" + p.Value + ")"));
            foreach (KeyValuePair<int, string> i in lista.Items)
                if (sel != null && i.Key == ((KeyValuePair<int, string>)sel).Key) lista.SelectedItem = i;
            texto.Text = conversa.ToString();
            texto.SelectionStart = texto.Text.Length;
            texto.ScrollToCaret();
        }

        /// <summary>
        /// A peer's extension number, with its name in the internal directory.
        /// </summary>
        public static string Nome(int port)
        {
            // Without EEPROM data the raw port number stands in as the number.
            string n = InterfacePabx.Eeprom == null ? port.ToString() : InterfacePabx.Eeprom.NumFlex.GetNum(port);
            AgendaInterna.Info i = AgendaInterna.Agenda.Locate(n);
            return i.nome == null ? n : n + " " + i.nome;
        }

        #region Protocolo
        /// <summary>
        /// Writes 16-bit fields high byte first, so destiny, source and text length must each be
        /// below 65536. For example, destiny 0x0102 with "Oi" gives 9 bytes: 01 02, source, state,
        /// 00 02, then the two text bytes.
        /// </summary>
        public static byte[] Encode(int destiny, Estado estado, string message = "", byte[] blob = null)
        {
            byte[] m = Encoding.UTF8.GetBytes(message);
            int n = blob == null ? 0 : blob.Length;
            byte[] d = new byte[7 + m.Length + n];
            d[0] = (byte)(destiny >> 8); d[1] = (byte)destiny;
            d[2] = (byte)(Com.QuemSouEu >> 8); d[3] = (byte)Com.QuemSouEu;
            d[4] = (byte)estado;
            d[5] = (byte)(m.Length >> 8); d[6] = (byte)m.Length;
            Array.Copy(m, 0, d, 7, m.Length);
            if (n > 0) Array.Copy(blob, 0, d, 7 + m.Length, n);
            return d;
        }

        /// <summary>
        /// Needs at least 7 bytes and 7 + len no more than the array length, or the reads throw.
        /// The blob is whatever follows the text and may be empty.
        /// </summary>
        public static DecodedData Decode(byte[] info)
        {
            int len = info[5] << 8 | info[6];
            DecodedData d = new DecodedData {
                destiny = info[0] << 8 | info[1],
                source = info[2] << 8 | info[3],
                estado = (Estado)info[4],
                message = Encoding.UTF8.GetString(info, 7, len),
                blob = new byte[info.Length - 7 - len]
            };
            Array.Copy(info, 7 + len, d.blob, 0, d.blob.Length);
            return d;
        }
        #endregion

        #region Pares
        /// <summary>Chat turned on: a fresh peer list follows from the server.</summary>
        public static void InitializeSystem()
        {
            lock (peers) { peers.Clear(); blobs.Clear(); }
            Redesenha(false);
        }

        public static void UpdateTags() { Redesenha(false); }

        public static void AddPeer(int p, Estado estado)
        {
            // The indexer adds or replaces, so a repeated AddPeer, or a status update from an
            // unknown peer, just sets the state.
            lock (peers) peers[p] = estado;
            Redesenha(false);
        }

        public static void UpdatePeerStatus(int p, Estado estado) { AddPeer(p, estado); }

        public static void updateBlob(int p, byte[] blob)
        {
            lock (peers) blobs[p] = blob;
            Redesenha(false);
        }

        public static void RemovePeer(int p)
        {
            // Removing a missing port does nothing.
            lock (peers) { peers.Remove(p); blobs.Remove(p); }
            Redesenha(false);
        }

        public static void ReceiveInvite(int p) { Conversa(Nome(p) + " convidou para conversar"); }

        public static void ReceiveBye(int p) { Conversa(Nome(p) + " saiu da conversa"); }

        public static void ReceiveMessage(int p, string message) { Conversa(Nome(p) + ": " + message); }

        private static void Conversa(string linha)
        {
            // While chat is disabled, incoming invites, byes and messages are dropped and never
            // reach the transcript.
            if (!NetworkClient.EnableChat) return;
            Escreve(linha);
            Redesenha(true);
        }

        private static void Escreve(string linha)
        {
            lock (conversa) conversa.AppendLine(linha);
        }

        /// <summary>
        /// Redraws the open chat window; abrir opens it when it is closed.
        /// </summary>
        private static void Redesenha(bool abrir)
        {
            // If the main window has no handle yet, nothing is drawn. The shared state is still
            // kept and appears when a Chat window loads.
            MesaMP m = MesaMP.Mesa;
            if (m == null || !m.IsHandleCreated) return;
            // Callers may be on network threads, so the work is queued on the UI thread and not
            // waited for.
            m.BeginInvoke(new MethodInvoker(() => {
                foreach (Form f in m.OpenWindows)
                    if (f is Chat) { ((Chat)f).Atualiza(); return; }
                if (abrir && NetworkClient.EnableChat) new Chat { Owner = m }.Show();
            }));
        }
        #endregion
    }
}
