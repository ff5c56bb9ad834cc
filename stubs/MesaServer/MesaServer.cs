// Stand-in for the MesaMP server (the console server that MesaMP clients and the Updater connect
// to). A small TCP server on 127.0.0.1 speaking NetProt framing: Head 0x5A, address, type, id,
// length, data, Tail 0xA5. Settings are key=value arguments (see Settings below).
//   mono MesaServer.exe port=5001 updates=DIR ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Updater;

static class MesaServer
{
    /// <summary>Settings and their defaults; each may be given as key=value.</summary>
    public static Dictionary<string, string> Settings = new Dictionary<string, string> {
        { "port", "5001" },          // listening port on 127.0.0.1
        { "updates", "updates" },    // folder of update.NNN files sent on Upgrade/RequestSetup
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
        while (true)
        {
            Client c = new Client(l.AcceptTcpClient());
            lock (clients) clients.Add(c);
            new Thread(c.Run) { IsBackground = true }.Start();
        }
    }

    class Client
    {
        readonly TcpClient tcp;
        readonly NetworkStream s;

        public Client(TcpClient t) { tcp = t; s = t.GetStream(); }

        public void Run()
        {
            Console.WriteLine("client connected");
            try
            {
                while (true)
                {
                    if (s.ReadByte() != 0x5A) continue;
                    byte[] h = Read(6);
                    NetworkProtocol tipo = (NetworkProtocol)h[2];
                    byte id = h[3];
                    byte[] info = Read(h[4] << 8 | h[5]);
                    if (s.ReadByte() == 0xA5) Process(tipo, id, info);
                }
            }
            catch (Exception) { }
            lock (clients) clients.Remove(this);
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
            if (tipo == NetworkProtocol.Upgrade && id == (byte)NetProtUpgrade.RequestSetup)
            {
                string[] files = Directory.GetFiles(Settings["updates"], "update.*");
                Array.Sort(files);
                Send(NetworkProtocol.Upgrade, (byte)NetProtUpgrade.StartUpgrade, new byte[] { (byte)files.Length });
                foreach (string f in files) SendFile(f, Path.GetFileName(f));
                Send(NetworkProtocol.Upgrade, (byte)NetProtUpgrade.EndFiles, null);
            }
        }

        /// <summary>File/Begin with the name, File/Length (4 bytes), File/Data chunks, File/End.</summary>
        public void SendFile(string path, string name)
        {
            byte[] d = File.ReadAllBytes(path);
            Send(NetworkProtocol.File, (byte)NetProtFile.Begin, Encoding.ASCII.GetBytes(name));
            Send(NetworkProtocol.File, (byte)NetProtFile.Length, new byte[] { (byte)(d.Length >> 24), (byte)(d.Length >> 16), (byte)(d.Length >> 8), (byte)d.Length });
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
