/*
 * Holds paths, temp folders, ports and process start-up shared by the tests. The assembly
 * attribute turns off xUnit parallel runs, so tests that share static console state run one at a
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    /// <summary>The checkout's root folder.</summary>
    public static string Root
    {
        get
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "MesaMP.sln"))) d = Path.GetDirectoryName(d);
            return d;
        }
    }

    public static string TempDir()
    {
        // A GUID gives every call its own folder, which is never deleted here.
        string d = Path.Combine(Path.GetTempPath(), "mesamp-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d + Path.DirectorySeparatorChar;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port; the listener is stopped so the caller can
        // bind that port.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>Starts a stand-in from stubs/ with mono and waits for it to listen.</summary>
    public static Process StartStub(string name, int port, params string[] settings)
    {
        string exe = Path.Combine(Root, "stubs", name, "bin", "Debug", "net48", name + ".exe");
        Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" port=" + port + " " + string.Join(" ", settings)) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        // The first output line is taken as the sign that the process is listening; its text is
        // ignored.
        p.StandardOutput.ReadLine();
        return p;
    }
}
