/*
 * Tests the updater program: a full update run against a stub server, its frame decoding, and its
 * private helpers and configuration reader. The end-to-end test builds temporary config, run,
 * install and update folders. It points XDG_CONFIG_HOME at the config folder and runs Main inside
 * a WinForms message loop until it exits. The other tests drive MesaClient over a loopback
 * listener or call private static Main methods through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Updater;
using Xunit;

public class UpdaterTests
{
    [Fact]
    public void UpdateIsDownloadedFromTheServerAndInstalled()
    {
        string cfg = Helpers.TempDir(), run = Helpers.TempDir(), inst = Helpers.TempDir(), upd = Helpers.TempDir();
        int port = Helpers.FreePort();
        Directory.CreateDirectory(cfg + "MesaMP/data");
        // The updater reads the server address and port from MesaMP/data/mesamp.xml under the
        // config home.
        File.WriteAllText(cfg + "MesaMP/data/mesamp.xml", "<mesamp>\n<HostMesa>127.0.0.1</HostMesa>\n<PortMesa>" + port + "</PortMesa>\n</mesamp>");
        Directory.CreateDirectory(inst + "en");
        // rinfo.dat in the working folder holds the install folder that the received files are
        // copied into.
        File.WriteAllText(run + "rinfo.dat", inst);
        File.WriteAllText(upd + "update.000", "english resources");
        File.WriteAllText(upd + "update.001", "spanish resources");
        File.WriteAllText(inst + "oem.dll", "old oem");
        // update.010 is delivered as MesaMP.exe; its 5000-byte size is what later shows that the
        // old executable was replaced.
        File.WriteAllBytes(upd + "update.010", new byte[5000]);
        File.WriteAllText(inst + "MesaMP.exe", "old");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
        string cwd = Directory.GetCurrentDirectory();
        var server = Helpers.StartStub("MesaServer", port, "updates=" + upd);
        try
        {
            Directory.SetCurrentDirectory(run);
            // A guard timer ends the message loop after 20 s, so a stalled update cannot hang the
            // test run.
            var guard = new System.Windows.Forms.Timer { Interval = 20000 };
            guard.Tick += (s, e) => Application.Exit();
            guard.Start();
            Application.Run(new Main(new[] { "nwarn" }));
            guard.Stop();
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
            server.Kill();
        }
        Assert.Equal("english resources", File.ReadAllText(inst + "en/MesaMP.resources.dll"));
        // es/ did not exist yet; oem.dll (update.004) was not sent, so the installed one stays.
        Assert.Equal("spanish resources", File.ReadAllText(inst + "es/MesaMP.resources.dll"));
        Assert.Equal("old oem", File.ReadAllText(inst + "oem.dll"));
        Assert.Equal(5000, new FileInfo(inst + "MesaMP.exe").Length);
        // Received files are written into the working folder and removed after installation.
        Assert.False(File.Exists(run + "update.010"));
    }

    [Fact]
    public void ClientDecodesFramesSplitOverReadsAndDropsABadTail()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var got = new List<NetworkPacket>();
        var arrived = new AutoResetEvent(false);
        MesaClient c = new MesaClient();
        c.OnData += p => { got.Add(p); arrived.Set(); };
        Assert.Equal(0, c.Connect("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port));
        NetworkStream s = l.AcceptTcpClient().GetStream();
        // Same frame layout as the console's. The frame is cut after the Id, so MesaClient has to
        // join it with the next read: address 1, type 1, length 2, payload 7,8.
        s.Write(new byte[] { 0x5A, 0, 1, 1, 0 }, 0, 5);
        Thread.Sleep(100);
        s.Write(new byte[] { 0, 2, 7, 8, 0xA5 }, 0, 5);
        Assert.True(arrived.WaitOne(3000));
        // A frame ending in 0x00 is discarded. The next one, with type 6 (Upgrade), Id 3 and
        // length 0, gets through, so only two packets arrive.
        s.Write(new byte[] { 0x5A, 0, 0, 1, 1, 0, 1, 9, 0x00, 0x5A, 0, 0, 6, 3, 0, 0, 0xA5 }, 0, 17);
        Assert.True(arrived.WaitOne(3000));
        c.Disconnect();
        Assert.Equal(2, got.Count);
        Assert.Equal(new byte[] { 7, 8 }, got[0].Info);
        Assert.Equal(1, got[0].Endereco);
        Assert.Equal(NetworkProtocol.Upgrade, got[1].Tipo);
        Assert.Equal(3, got[1].Id);
        Assert.Empty(got[1].Info);

        // Send's layout
        c = new MesaClient();
        c.Connect("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port);
        s = l.AcceptTcpClient().GetStream();
        c.Send(NetProtUpgrade.RequestSetup, new byte[] { 4 });
        byte[] b = new byte[9];
        s.Read(b, 0, 9);
        // Send puts address 0, type 6, RequestSetup as Id 2, and a length of 1 ahead of the
        // payload.
        Assert.Equal(new byte[] { 0x5A, 0, 0, 6, 2, 0, 1, 4, 0xA5 }, b);
    }

    static object CallMain(string name, params object[] args)
    {
        try { return typeof(Main).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    [Fact]
    public void LengthIsBigEndianAndReceivedNamesStayInTheFolder()
    {
        // Lengths are big-endian: {1,2,3,4} gives 0x01020304.
        Assert.Equal(0x01020304, CallMain("decodeLength", new byte[] { 1, 2, 3, 4 }));
        Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "update.001"), CallMain("ResolveReceivePath", "update.001"));
        // A name that leaves the working folder throws IOException instead of returning a path.
        Assert.Throws<IOException>(() => CallMain("ResolveReceivePath", "../update.001"));
    }

    [Fact]
    public void ConfigKeepsTheLastRepeatedElementAndServerOnlyForTrue()
    {
        string f = Helpers.TempDir() + "mesamp.xml";
        // With HostMesa repeated, the last value read wins. "True" with a capital letter does not
        // set Server.
        File.WriteAllText(f, "<m>\n<HostMesa>a</HostMesa>\n<HostMesa>b</HostMesa>\n<PortMesa>12</PortMesa>\n<Server>True</Server>\n</m>");
        ConfigReader c = new ConfigReader(f);
        Assert.Equal("b", c.Address);
        Assert.Equal(12, c.Port);
        Assert.False(c.Server);
        File.WriteAllText(f, "<m>\n<Server>true</Server>\n</m>");
        Assert.True(new ConfigReader(f).Server);
    }
}
