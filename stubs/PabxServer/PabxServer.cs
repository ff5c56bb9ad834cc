// Stand-in for the PABX (the exchange a server-mode MesaMP links to over TCP). A small TCP server
// on 127.0.0.1 speaking pmodel's Protocol framing through the Protocol class itself: to each
// console that connects it sends its id (TXIDPABX), then the packets of a file, and it
// acknowledges what it receives. Settings are key=value arguments:
//   port (5003), model (XIP220, for Vals.Update), id (the PabxIds value sent, 220), packets (file)
// A packet file has one packet a line: "CMD HEX..." with CMD the Comandos value in hex (1F full
// refresh, 20 spontaneous refresh, 1B call record). Typed on its input, "packets FILE" sends
// another file to the connected consoles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Norrezo.PABX;

static class PabxServer
{
    static readonly Dictionary<string, string> Settings = new Dictionary<string, string> {
        { "port", "5003" }, { "model", "XIP220" }, { "id", "220" }, { "packets", "" }
    };
    static readonly List<Protocol> links = new List<Protocol>();

    static void Main(string[] args)
    {
        foreach (string a in args)
        {
            int i = a.IndexOf('=');
            if (i > 0) Settings[a.Substring(0, i)] = a.Substring(i + 1);
        }
        Vals.Update((Model)Enum.Parse(typeof(Model), Settings["model"]));
        TcpListener l = new TcpListener(IPAddress.Loopback, int.Parse(Settings["port"]));
        l.Start();
        Console.WriteLine("PabxServer listening on 127.0.0.1:" + Settings["port"]);
        new Thread(() => {
            while (true)
            {
                Socket s = l.AcceptSocket();
                new Thread(() => Run(s)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, 2);
            if (w[0] == "packets" && w.Length > 1)
                lock (links) foreach (Protocol p in links) Send(p, w[1]);
        }
        Thread.Sleep(Timeout.Infinite);
    }

    static void Run(Socket s)
    {
        Console.WriteLine("console connected");
        Protocol p = new Protocol(b => { try { s.Send(b); } catch { } });
        p.OnDecodePacket += (e, t, info) => Console.WriteLine("<- {0} ({1} bytes)", t, info.Length);
        lock (links) links.Add(p);
        p.TransmitePacote(Protocol.Comandos.TXIDPABX, new byte[] { byte.Parse(Settings["id"]) }, Protocol.Enderecos.BROADCAST);
        if (Settings["packets"].Length > 0) Send(p, Settings["packets"]);
        byte[] buffer = new byte[4096];
        try
        {
            int n;
            while ((n = s.Receive(buffer)) > 0)
                for (int i = 0; i < n; i++) p.Decode(buffer[i]);
        }
        catch { }
        p.ShutdownTransmitter();
        lock (links) links.Remove(p);
        Console.WriteLine("console disconnected");
    }

    static void Send(Protocol p, string file)
    {
        foreach (string l in File.ReadAllLines(file))
        {
            string[] h = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (h.Length == 0) continue;
            byte[] info = new byte[h.Length - 1];
            for (int i = 1; i < h.Length; i++) info[i - 1] = Convert.ToByte(h[i], 16);
            p.TransmitePacote((Protocol.Comandos)Convert.ToByte(h[0], 16), info, Protocol.Enderecos.BROADCAST);
        }
    }
}
