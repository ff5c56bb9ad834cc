// Stand-in for the MesaMP server (the console server that MesaMP clients and the Updater connect
// to). A small TCP server on 127.0.0.1 speaking NetProt framing: Head 0x5A, address, type, id,
// length, data, Tail 0xA5. Settings are key=value arguments (see Settings below). It serves the
// Updater's setup files, each console's opening (version, setup, configuration files), the
// upgrade, chat between its consoles and billing tables; typed commands on its input send Mesa
// packets from a file and Update messages:
//   packets FILE     each line "ID HEX..." (ID the Comandos value in hex) is sent as a Mesa packet
//   clientdata FLAGS Update/ClientData with the three flag characters (billing, right click, chat)
//   refresh FILE     FILE sent as data/refr.xml, then Update/Refresh
//   agenda | names   data/agnd.xml or data/nams.xml of the files folder, then Update/Agenda or Names
//   mono MesaServer.exe port=5001 updates=DIR files=DIR ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Norrezo.MesaMP.Com32.Network;
using Updater;

static class MesaServer
{
    /// <summary>Settings and their defaults; each may be given as key=value.</summary>
    public static Dictionary<string, string> Settings = new Dictionary<string, string> {
        { "port", "5001" },          // listening port on 127.0.0.1
        { "updates", "updates" },    // folder of update.NNN files sent on Upgrade/RequestSetup
        { "model", "X" },            // model character of VersionInfo
        { "version", "5.4.4" },      // version of VersionInfo
        { "console", "0" },          // port of the first console; the others get the next free ones
        { "ramal", "200" },          // extension of the first console; the others get the next ones
        { "flags", "=\\\\" },          // billing (' ', '-' or '='), right click and chat ('\\' on)
        { "reject", "false" },       // true refuses every console
        { "files", "files" },        // folder of configuration files sent on AskFiles (names relative to it)
        { "upgrade", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe") }, // sent as packet.001
        { "tables", "tables" },      // folder of billing tables (bilYYYYMM.dat)
    };

    static readonly List<Client> clients = new List<Client>();

    static void Main(string[] args)
    {
        foreach (string a in args)
        {
            int i = a.IndexOf('=');
            if (i > 0) Settings[a.Substring(0, i)] = a.Substring(i + 1);
        }
        TcpListener l = new TcpListener(IPAddress.Loopback, int.Parse(Settings["port"]));
        l.Start();
        Console.WriteLine("MesaServer listening on 127.0.0.1:" + Settings["port"]);
        new Thread(() => {
            while (true)
            {
                Client c = new Client(l.AcceptTcpClient());
                lock (clients) clients.Add(c);
                new Thread(c.Run) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, 2);
            try { Command(w[0], w.Length > 1 ? w[1] : ""); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        Thread.Sleep(Timeout.Infinite);
    }

    static Client[] Opened()
    {
        lock (clients) return clients.FindAll(c => c.Port >= 0).ToArray();
    }

    static void Command(string cmd, string arg)
    {
        foreach (Client c in Opened())
        {
            switch (cmd)
            {
                case "packets":
                    foreach (string l in File.ReadAllLines(arg))
                    {
                        string[] h = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (h.Length == 0) continue;
                        byte[] info = new byte[h.Length - 1];
                        for (int i = 1; i < h.Length; i++) info[i - 1] = Convert.ToByte(h[i], 16);
                        c.Send(NetworkProtocol.Mesa, Convert.ToByte(h[0], 16), info);
                    }
                    break;
                case "clientdata":
                    c.Send(NetworkProtocol.Update, (byte)NetProtUpdate.ClientData, Encoding.ASCII.GetBytes(arg));
                    if (arg.Length > 2 && arg[2] == '\\') c.SendPeers();
                    break;
                case "refresh":
                    c.SendFile(arg, "data/refr.xml");
                    c.Send(NetworkProtocol.Update, (byte)NetProtUpdate.Refresh, null);
                    break;
                case "agenda":
                case "names":
                    string n = cmd == "agenda" ? "data/agnd.xml" : "data/nams.xml";
                    c.SendFile(Path.Combine(Settings["files"], n), n);
                    c.Send(NetworkProtocol.Update, (byte)(cmd == "agenda" ? NetProtUpdate.Agenda : NetProtUpdate.Names), null);
                    break;
                default:
                    Console.WriteLine("unknown command " + cmd);
                    return;
            }
        }
    }

    class Client
    {
        readonly TcpClient tcp;
        readonly NetworkStream s;
        public int Port = -1;
        public byte Estado;

        public Client(TcpClient t) { tcp = t; s = t.GetStream(); }

        public void Run()
        {
            Console.WriteLine("client connected");
            try
            {
                while (true)
                {
                    int b = s.ReadByte();
                    if (b < 0) break;
                    if (b != 0x5A) continue;
                    byte[] h = Read(6);
                    NetworkProtocol tipo = (NetworkProtocol)h[2];
                    byte id = h[3];
                    byte[] info = Read(h[4] << 8 | h[5]);
                    if (s.ReadByte() == 0xA5) Process(tipo, id, info);
                }
            }
            catch (Exception) { }
            lock (clients) clients.Remove(this);
            if (Port >= 0)
                foreach (Client c in Opened()) c.Send(NetworkProtocol.Chat, (byte)NetProtChat.Logoff, Chat(0xFFFF, Port, Estado));
            Console.WriteLine("client disconnected");
        }

        byte[] Read(int n)
        {
            byte[] b = new byte[n];
            for (int p = 0; p < n; )
            {
                int r = s.Read(b, p, n - p);
                if (r <= 0) throw new IOException("closed");
                p += r;
            }
            return b;
        }

        void Process(NetworkProtocol tipo, byte id, byte[] info)
        {
            Console.WriteLine("<- {0} {1} ({2} bytes)", tipo, id, info.Length);
            if (tipo == NetworkProtocol.Open) Open((NetProtOpen)id);
            else if (tipo == NetworkProtocol.Chat) Chat((NetProtChat)id, info);
            else if (tipo == NetworkProtocol.Bilhete) Bilhete((NetProtBilhete)id, info);
            else if (tipo == NetworkProtocol.Upgrade && id == (byte)NetProtUpgrade.RequestUpgrade)
            {
                SendFile(Settings["upgrade"], "packet.001");
                Send(NetworkProtocol.Upgrade, (byte)NetProtUpgrade.StartUpgrade, null);
            }
            else if (tipo == NetworkProtocol.Upgrade && id == (byte)NetProtUpgrade.RequestSetup)
            {
                string[] files = Directory.GetFiles(Settings["updates"], "update.*");
                Array.Sort(files);
                Send(NetworkProtocol.Upgrade, (byte)NetProtUpgrade.StartUpgrade, new byte[] { (byte)files.Length });
                foreach (string f in files) SendFile(f, Path.GetFileName(f), true);
                Send(NetworkProtocol.Upgrade, (byte)NetProtUpgrade.EndFiles, null);
            }
        }

        void Open(NetProtOpen id)
        {
            switch (id)
            {
                case NetProtOpen.RequestVersion:
                    Send(NetworkProtocol.Open, (byte)NetProtOpen.VersionInfo, Encoding.ASCII.GetBytes(Settings["model"] + Settings["version"]));
                    break;
                case NetProtOpen.BeginFiles:
                    if (Settings["reject"] == "true")
                    {
                        Send(NetworkProtocol.Open, (byte)NetProtOpen.Reject, null);
                        break;
                    }
                    // The first port (and extension) that no open console holds.
                    int n = 0;
                    while (Array.Exists(Opened(), c => c.Port == int.Parse(Settings["console"]) + n)) n++;
                    int port = int.Parse(Settings["console"]) + n;
                    byte[] setup = Encoding.ASCII.GetBytes("  " + Settings["flags"] + (int.Parse(Settings["ramal"]) + n));
                    setup[0] = (byte)(port >> 8); setup[1] = (byte)port;
                    Send(NetworkProtocol.Open, (byte)NetProtOpen.Setup, setup);
                    Port = port;
                    break;
                case NetProtOpen.AskFiles:
                    string dir = Path.GetFullPath(Settings["files"]);
                    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        SendFile(f, f.Substring(dir.Length + 1).Replace('\\', '/'));
                    Send(NetworkProtocol.Open, (byte)NetProtOpen.EndFiles, null);
                    if (Settings["flags"].Length > 2 && Settings["flags"][2] == '\\') SendPeers();
                    break;
            }
        }

        /// <summary>The other open consoles as Peers, then EndPeers.</summary>
        public void SendPeers()
        {
            foreach (Client c in Opened())
                if (c != this) Send(NetworkProtocol.Chat, (byte)NetProtChat.Peers, Chat(c.Port, c.Port, c.Estado));
            Send(NetworkProtocol.Chat, (byte)NetProtChat.EndPeers, null);
        }

        static byte[] Chat(int destiny, int source, byte estado)
        {
            return new byte[] { (byte)(destiny >> 8), (byte)destiny, (byte)(source >> 8), (byte)source, estado, 0, 0 };
        }

        /// <summary>
        /// Logon and state changes go to the other consoles with the sender as the peer (destiny);
        /// invites, messages and byes go to their destiny as they are.
        /// </summary>
        void Chat(NetProtChat id, byte[] info)
        {
            if (info.Length < 7) return;
            int destiny = info[0] << 8 | info[1];
            if (id == NetProtChat.Logon || id == NetProtChat.UpdateStatus || id == NetProtChat.UpdateBlob)
            {
                Estado = info[4];
                info[0] = (byte)(Port >> 8); info[1] = (byte)Port;
                info[2] = (byte)(Port >> 8); info[3] = (byte)Port;
                foreach (Client c in Opened())
                    if (c != this) c.Send(NetworkProtocol.Chat, (byte)id, info);
            }
            else
            {
                foreach (Client c in Opened())
                    if (c.Port == destiny) c.Send(NetworkProtocol.Chat, (byte)id, info);
            }
        }

        void Bilhete(NetProtBilhete id, byte[] info)
        {
            string dir = Settings["tables"];
            string[] tabelas = Directory.Exists(dir) ? Directory.GetFiles(dir, "bil*.dat") : new string[0];
            if (tabelas.Length == 0)
            {
                Send(NetworkProtocol.Bilhete, (byte)NetProtBilhete.Erro, null);
                return;
            }
            if (id == NetProtBilhete.AskTables)
            {
                Array.Sort(tabelas);
                foreach (string t in tabelas)
                    Send(NetworkProtocol.Bilhete, (byte)NetProtBilhete.Tabela, Encoding.ASCII.GetBytes(Path.GetFileName(t)));
                Send(NetworkProtocol.Bilhete, (byte)NetProtBilhete.FimTabelas, null);
            }
            else if (id == NetProtBilhete.AskTable)
            {
                string nome = Path.GetFileName(Encoding.ASCII.GetString(info));
                SendFile(Path.Combine(dir, nome), "data/" + nome);
                Send(NetworkProtocol.Bilhete, (byte)NetProtBilhete.EndFile, null);
            }
        }

        /// <summary>
        /// File/Begin with the name, File/Length (4 bytes, for the Updater only), File/Data chunks,
        /// File/End.
        /// </summary>
        public void SendFile(string path, string name, bool length = false)
        {
            byte[] d = File.ReadAllBytes(path);
            Send(NetworkProtocol.File, (byte)NetProtFile.Begin, Encoding.ASCII.GetBytes(name));
            if (length) Send(NetworkProtocol.File, (byte)NetProtFile.Length, new byte[] { (byte)(d.Length >> 24), (byte)(d.Length >> 16), (byte)(d.Length >> 8), (byte)d.Length });
            for (int p = 0; p < d.Length; p += 1024)
            {
                byte[] c = new byte[Math.Min(1024, d.Length - p)];
                Array.Copy(d, p, c, 0, c.Length);
                Send(NetworkProtocol.File, (byte)NetProtFile.Data, c);
            }
            Send(NetworkProtocol.File, (byte)NetProtFile.End, null);
        }

        public void Send(NetworkProtocol tipo, byte id, byte[] info)
        {
            int n = info == null ? 0 : info.Length;
            byte[] p = new byte[n + 8];
            p[0] = 0x5A; p[3] = (byte)tipo; p[4] = id; p[5] = (byte)(n >> 8); p[6] = (byte)n;
            if (n > 0) Array.Copy(info, 0, p, 7, n);
            p[n + 7] = 0xA5;
            lock (this) s.Write(p, 0, p.Length);
        }
    }
}
