using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Norrezo.MesaMP;
using Norrezo.MesaMP.Config;
using Norrezo.PABX;
using Xunit;
using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

/// <summary>
/// One MesaMP console as its Program starts it (profile, settings, model, main window on its
/// own UI thread), opened against the server stand-in on loopback.
/// </summary>
public class MesaFixture : IDisposable
{
    public Process Server;
    public readonly int Port = Helpers.FreePort();
    public readonly string Files = Path.Combine(Helpers.Root, "stubs", "files");
    public MesaMP Mesa;

    public MesaFixture()
    {
        Profile.Path = Helpers.TempDir();
        Directory.CreateDirectory(Profile.Path + "data");
        File.WriteAllText(Profile.Path + "data/mesamp.xml",
            File.ReadAllText(Path.Combine(Helpers.Root, "Norrezo.MesaMP", "data", "mesamp.xml")).Replace("5001", Port.ToString()));
        Configuracao.Load(Profile.Path + "data/mesamp.xml");
        Vals.Update(Norrezo.OEM.Company.SelectModel(Configuracao.Modelo));
        StartServer();
        var ready = new ManualResetEvent(false);
        Thread ui = new Thread(() => {
            Mesa = new MesaMP();
            Mesa.Shown += (s, e) => ready.Set();
            Application.Run(Mesa);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        ready.WaitOne(20000);
        Assert.True(WaitFor(() => Com.FimInicializa));
    }

    public void StartServer(params string[] settings)
    {
        Server = Helpers.StartStub("MesaServer", Port, "files=" + Files, "tables=" + Profile.Path + "tables", string.Join(" ", settings));
    }

    /// <summary>Stops the stand-in and waits until its port is free again.</summary>
    public void StopServer()
    {
        Server.Kill();
        Server.WaitForExit();
    }

    /// <summary>Back to the model and the open link that the tests start from.</summary>
    public void Reset()
    {
        CloseMessages();
        Vals.Update(Model.XIP220);
        Configuracao.Comunicacao.Server = false;
        if (!Com.FimInicializa)
        {
            Com.Open();
            Assert.True(WaitFor(() => Com.FimInicializa));
        }
    }

    public static bool WaitFor(Func<bool> cond, int ms = 10000)
    {
        for (int i = 0; i < ms / 50; i++)
        {
            if (cond()) return true;
            Thread.Sleep(50);
        }
        return cond();
    }

    public void Ui(Action a) { Mesa.Invoke(new MethodInvoker(a)); }

    public T Open<T>() where T : Form, new()
    {
        T f = null;
        Ui(() => { f = new T { Owner = Mesa }; f.Show(); });
        return f;
    }

    public void Command(string c) { Server.StandardInput.WriteLine(c); }

    /// <summary>A private field of the main window (its indicators).</summary>
    public T Field<T>(string name)
    {
        return (T)typeof(MesaMP).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Mesa);
    }

    readonly HashSet<Form> closed = new HashSet<Form>();

    /// <summary>
    /// Closes the message boxes the console showed; gives their texts. A closed box stays
    /// among the owned forms until its modal loop ends, so each is given once.
    /// </summary>
    public string[] CloseMessages()
    {
        string[] t = null;
        Ui(() => {
            var boxes = Mesa.OwnedForms.Where(f => f.GetType().Name == "MessageBoxForm" && closed.Add(f)).ToArray();
            t = boxes.Select(f => (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).ToArray();
            foreach (Form f in boxes) f.Close();
        });
        return t;
    }

    public void Dispose()
    {
        try { Ui(() => Mesa.Close()); } catch { }
        try { Server.Kill(); } catch { }
    }
}

[CollectionDefinition("Mesa")]
public class MesaCollection : ICollectionFixture<MesaFixture> { }
