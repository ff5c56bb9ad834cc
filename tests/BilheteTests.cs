/*
 * Tests billing records end to end. Records from a PabxServer process reach the month's encrypted
 * table and the TCP billing clients, and a PABX reporting another model is refused. Record text
 * layouts, DataSet round trips, flag filters, CryptDB encryption and the billing window's table
 * list are covered too. ServerMode points the static Com32 link at a freshly started PabxServer.
 * Link settings are static and shared with other Mesa tests, so those tests kill the process and
 * call mesa.Reset in finally.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Norrezo.MesaMP.Bilhetagem;
using Norrezo.MesaMP.Config;
using Norrezo.MesaMP.Crypt;
using Norrezo.PABX;
using Xunit;
using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

[Collection("Mesa")]
public class BilheteTests
{
    readonly MesaFixture mesa;
    public BilheteTests(MesaFixture m) { mesa = m; m.Reset(); }

    /// <summary>
    /// The packet bytes handed to PabxServer through a packets file; the record they must produce
    /// is checked as text in the test below.
    /// </summary>
    const string Registro = "1B 0A 00 01 03 00 01 02 0E 0C 1A 0A 1E 00 02 05 07 31 31 33 33 33 33 34 34 34 34";

    /// <summary>Links the console in server mode to a PABX stand-in started with these settings.</summary>
    System.Diagnostics.Process ServerMode(params string[] settings)
    {
        int pabx = Helpers.FreePort();
        var p = Helpers.StartStub("PabxServer", pabx, settings);
        // Closing first lets Open pick up the new Server and PortPabx values.
        Com.Close();
        Configuracao.Comunicacao.Server = true;
        Configuracao.Comunicacao.PortPabx = pabx;
        Assert.True(Com.Open());
        return p;
    }

    [Fact]
    public void RecordsFromThePabxGoToTheMonthsTableAndToTheBillingClients()
    {
        string f = Helpers.TempDir() + "p.txt";
        File.WriteAllText(f, Registro + "\n");
        // The month table and trf.dat are deleted so that the row count and the wait for trf.dat
        // reflect only this test's records.
        string tabela = Profile.Path + "data/bil202612.dat";
        File.Delete(tabela);
        File.Delete(Profile.Path + "trf.dat");
        Configuracao.Comunicacao.Tarifador = true;
        // The billing port is set before Tarifador.Open so the listener uses it.
        Configuracao.Comunicacao.PortTarifador = Helpers.FreePort();
        var pabx = ServerMode("packets=" + f);
        Tarifador.Open();
        try
        {
            // The test expects trf.dat to appear while a record waits for a client, and to
            // disappear once the connected client has read it.
            Assert.True(MesaFixture.WaitFor(() => File.Exists(Profile.Path + "trf.dat")));
            TcpClient c = new TcpClient("127.0.0.1", Configuracao.Comunicacao.PortTarifador);
            StreamReader r = new StreamReader(c.GetStream());
            string linha = "  201< 3   1 14/12/2026 10:30  00:02:05  07s    02 1133334444";
            Assert.Equal(linha, r.ReadLine());
            Assert.True(MesaFixture.WaitFor(() => !File.Exists(Profile.Path + "trf.dat")));
            // Writing the command to stdin replays the same record, which now goes straight to the
            // client that is already connected.
            pabx.StandardInput.WriteLine("packets " + f);
            Assert.Equal(linha, r.ReadLine());

            DataSet d = Bilhete.CreateDataSet();
            CryptDB.Decrypt(ref d, tabela);
            // Both deliveries are stored, and the second row keeps flag 24 and the dialed number.
            Assert.Equal(2, d.Tables["bil"].Rows.Count);
            Assert.Equal("24", d.Tables["bil"].Rows[1]["flag"]);
            Assert.Equal("1133334444", d.Tables["bil"].Rows[1]["numero"]);
        }
        finally
        {
            // Turns billing off and closes the link before killing the process, then resets the
            // shared fixture.
            Tarifador.Close();
            Configuracao.Comunicacao.Tarifador = false;
            Com.Close();
            pabx.Kill();
            mesa.Reset();
        }
    }

    [Fact]
    public void PabxOfAnotherModelIsRefusedAndItsLinkClosed()
    {
        // id=200 makes the PABX identify itself as a model the console does not accept.
        var pabx = ServerMode("id=200");
        try
        {
            string linha = null;
            // linha is tested before reading again, so once the disconnect line has been seen, no
            // further ReadLine can block.
            Assert.True(MesaFixture.WaitFor(() => linha == "console disconnected" || (linha = pabx.StandardOutput.ReadLine()) == "console disconnected"));
            // Initialization never finishes for a refused PABX.
            Assert.False(Com.FimInicializa);
            string[] m = null;
            Assert.True(MesaFixture.WaitFor(() => (m = mesa.CloseMessages()).Length > 0));
            Assert.Equal(Norrezo.MesaMP.Resource.ErroMesaId, m[0]);
        }
        finally
        {
            pabx.Kill();
            mesa.Reset();
        }
    }

    /// <summary>
    /// Builds a record with fixed extension, trunk, time, duration and number; only the flag,
    /// tempo, account and SIP index vary.
    /// </summary>
    static Bilhete B(string flag, int tempo = 7, int conta = 0, byte sip = 0)
    {
        return new Bilhete { Flag = flag, Ramal = "201", Tronco = 3, Conta = conta, SipIntegrado = sip,
            Data = new DateTime(2026, 12, 14, 10, 30, 0), Duracao = new DateTime(1, 1, 1, 0, 2, 5), Tempo = (byte)tempo, Numero = "5555" };
    }

    [Fact]
    public void RecordLayoutsMarkTheirKind()
    {
        // Flag 3 prints a text in place of the trunk, duration and number. An empty Ramal leaves
        // its column blank, and the flags below each set their own leading mark.
        Assert.Equal("  201        14/12/2026 10:30                      Guarda noturna", B("3").ToString());
        Bilhete semRamal = B("3");
        semRamal.Ramal = "";
        Assert.Equal("             14/12/2026 10:30                      Guarda noturna", semRamal.ToString());
        Assert.Equal("* 201  3     14/12/2026 10:30  00:02:05            5555", B("1").ToString());
        Assert.Equal("& 201  3     14/12/2026 10:30  00:02:05            5555", B("15").ToString());
        Assert.Equal("# 201  3     14/12/2026 10:30  00:02:05            5555", B("6").ToString());
        Assert.Equal("$ 201  3     14/12/2026 10:30  00:02:05            5555", B("56").ToString());
        Assert.Equal("+ 201  3     14/12/2026 10:30  00:02:05            5555", B("5").ToString());
        // Flag 24 puts < after the extension. A tempo of 255 prints nAtend, and SIP index 9 prints
        // as 09.
        Assert.Equal("  201< 3  12 14/12/2026 10:30  00:02:05 nAtend  09 5555", B("24", 255, 12, 9).ToString());
    }

    [Fact]
    public void RowsRoundTripAndFlagFiltersSelectThem()
    {
        DataSet d = Bilhete.CreateDataSet();
        DataTable t = d.Tables["bil"];
        foreach (string f in new[] { "2", "12", "4", "" })
            t.Rows.Add(B(f, conta: 5000, sip: 4).FillRow(t.NewRow()));
        // Without the sipint column, FromRow gives SipIntegrado 255, and the test expects Conta to
        // come back as 0.
        t.Columns.Remove("sipint");
        // SqlFlagSet keeps flags 2 and 12; SqlFlagClr keeps the rest, the empty flag included.
        DataView v = new DataView(t) { RowFilter = Bilhete.SqlFlagSet(Bilhete.Flags.Entrada) };
        Assert.Equal(new[] { "2", "12" }, v.Cast<DataRowView>().Select(r => (string)r["flag"]));
        v.RowFilter = Bilhete.SqlFlagClr(Bilhete.Flags.Entrada);
        Assert.Equal(new[] { "4", "" }, v.Cast<DataRowView>().Select(r => (string)r["flag"]));
        Bilhete b = new Bilhete();
        b.FromRow(v[0]);
        Assert.Equal(255, b.SipIntegrado);
        Assert.Equal(0, b.Conta);
        Assert.Equal("201", b.Ramal);
        Assert.Equal(new DateTime(1, 1, 1, 0, 2, 5), b.Duracao);
    }

    [Fact]
    public void TablesAndFilesRoundTripThroughTheEncryption()
    {
        string dir = Helpers.TempDir();
        DataSet d = Bilhete.CreateDataSet();
        d.Tables["bil"].Rows.Add(B("2").FillRow(d.Tables["bil"].NewRow()));
        CryptDB.Crypt(ref d, dir + "a.dat");
        // The number must not appear in the file as plain text.
        Assert.DoesNotContain("5555", File.ReadAllText(dir + "a.dat"));
        DataSet e = Bilhete.CreateDataSet();
        CryptDB.Decrypt(ref e, dir + "a.dat");
        Assert.Equal("5555", e.Tables["bil"].Rows[0]["numero"]);

        // CryptPwd stores a password with the table, and DecryptPwd returns it through the ref
        // parameter.
        CryptDB.CryptPwd(ref d, "segredo", dir + "b.dat");
        DataSet g = Bilhete.CreateDataSet();
        string pwd = null;
        CryptDB.DecryptPwd(ref g, ref pwd, dir + "b.dat");
        Assert.Equal("segredo", pwd);
        Assert.Equal(1, g.Tables["bil"].Rows.Count);

        File.WriteAllText(dir + "c.xml", "texto qualquer");
        // This overload encrypts a file into another file, and DecryptStream gets the same ASCII
        // text back.
        CryptDB.Crypt(dir + "c.xml", dir + "c.dat");
        MemoryStream m = new MemoryStream();
        using (FileStream s = File.OpenRead(dir + "c.dat")) CryptDB.DecryptStream(s, m);
        Assert.Equal("texto qualquer", System.Text.Encoding.ASCII.GetString(m.ToArray()));

        // A file with no header line ends the read with an error instead of looping forever.
        File.WriteAllText(dir + "vazio.dat", "");
        // The read runs as a task, so a hang shows as Wait returning false rather than blocking
        // the test. Wait throws AggregateException only because the read itself failed.
        var leitura = System.Threading.Tasks.Task.Run(() => { DataSet v = Bilhete.CreateDataSet(); string p = null; CryptDB.DecryptPwd(ref v, ref p, dir + "vazio.dat"); });
        Assert.Throws<AggregateException>(() => leitura.Wait(5000));
    }

    [Fact]
    public void BillingWindowListsATableFromTheServerAfterItsError()
    {
        // Without a tables folder, the window reports that the server is not available.
        if (Directory.Exists(Profile.Path + "tables")) Directory.Delete(Profile.Path + "tables", true);
        string[] m = null;
        BilheteWindow vazia = mesa.Open<BilheteWindow>();
        Assert.True(MesaFixture.WaitFor(() => (m = mesa.CloseMessages()).Length > 0));
        Assert.Equal(Norrezo.MesaMP.Resource.SrvNaoDisp, m[0]);
        mesa.Ui(() => vazia.Close());
        Directory.CreateDirectory(Profile.Path + "tables");
        DataSet d = Bilhete.CreateDataSet();
        d.Tables["bil"].Rows.Add(B("2").FillRow(d.Tables["bil"].NewRow()));
        d.Tables["bil"].Rows.Add(B("1").FillRow(d.Tables["bil"].NewRow()));
        // One month table with two records is what the window should list.
        CryptDB.Crypt(ref d, Profile.Path + "tables/bil202611.dat");
        BilheteWindow w = mesa.Open<BilheteWindow>();
        ComboBox[] c = null;
        ListBox l = null;
        mesa.Ui(() => { c = w.Controls.OfType<ComboBox>().ToArray(); l = w.Controls.OfType<ListBox>().First(); });
        int n = 0;
        // The first combo should list the single table, and choosing it fills the list with both
        // records.
        Assert.True(MesaFixture.WaitFor(() => { mesa.Ui(() => n = c[0].Items.Count); return n == 1; }));
        mesa.Ui(() => c[0].SelectedIndex = 0);
        Assert.True(MesaFixture.WaitFor(() => { mesa.Ui(() => n = l.Items.Count); return n == 2; }));
        // The second combo's entry 1 leaves only the flag 2 record, printed with its < mark.
        mesa.Ui(() => c[1].SelectedIndex = 1);
        string[] itens = null;
        mesa.Ui(() => { itens = l.Items.Cast<string>().ToArray(); w.Close(); });
        Assert.Equal(new[] { "  201< 3     14/12/2026 10:30  00:02:05  07s       5555" }, itens);
        Assert.True(Com.FimInicializa);
    }
}
