/*
 * Tests the console's phone-book features against the shared Mesa fixture. One test covers
 * external number lookups across the local phone book and the PABX EEPROM entries. Another covers
 * the internal directory and caller-id names, and the last has the agenda window edit the A01 XML
 * file. The constructor resets the fixture before each test. The Mesa collection keeps these tests
 * serialized with the other tests that share it.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Norrezo.MesaMP;
using Norrezo.MesaMP.Agenda;
using Norrezo.MesaMP.Config;
using Norrezo.MesaMP.Eeprom;
using Xunit;

[Collection("Mesa")]
public class AgendaTests
{
    readonly MesaFixture mesa;
    public AgendaTests(MesaFixture m) { mesa = m; m.Reset(); }

    [Fact]
    public void LocateLooksInThePhoneBookThenOwnAndGlobalPabxEntriesExactThenByLastEightDigits()
    {
        // TempDir returns a path ending in a separator, so appending a file name gives a file
        // inside it.
        string f = Helpers.TempDir() + "e.xml";
        // Port 0 is numbered 200 and owns an extension section. The entries here expect this
        // lookup order: the own entry matching exactly, then a global exact match, then the own
        // entry matching on the last eight digits, then a global one. 5566667777 is in both lists,
        // and the own name wins.
        File.WriteAllText(f, "<e><numbering><port value=\"0\">200</port></numbering><phonebook>" +
            "<entry value=\"0\"><number>1144445555</number><name>Global exato</name></entry>" +
            "<entry value=\"1\"><number>2177778888</number><name>Global oito</name></entry>" +
            "<extension value=\"200\"><entry value=\"0\"><number>3144445555</number><name>Meu oito</name></entry>" +
            "<entry value=\"1\"><number>5566667777</number><name>Meu exato</name></entry></extension>" +
            "<entry value=\"2\"><number>5566667777</number><name>Global mesmo</name></entry></phonebook></e>");
        // Agenda is static, so the old value is put back in finally for the other tests.
        AgendaE2p antes = InterfacePabx.Agenda;
        InterfacePabx.Agenda = new Eeprom(f).Agenda;
        try
        {
            AgendaExterna a = AgendaExterna.Agenda;
            Assert.Equal("Meu exato", a.Locate("5566667777"));
            Assert.Equal("Global exato", a.Locate("1144445555"));
            // The last eight digits, 44445555, match the extension's 3144445555 ahead of the
            // global 1144445555.
            Assert.Equal("Meu oito", a.Locate("0944445555"));
            Assert.Equal("Global oito", a.Locate("077778888"));
            // Seven digits are too few for the last-eight match, and an empty number finds
            // nothing.
            Assert.Null(a.Locate("4445555"));
            Assert.Null(a.Locate(""));
            // After Insert, the local phone book answers before the global exact entry for the
            // same number.
            a.Insert("Agenda local", "1144445555");
            Assert.Equal("Agenda local", a.Locate("1144445555"));
        }
        finally { InterfacePabx.Agenda = antes; }
    }

    [Fact]
    public void InternalDirectoryGivesNameAndPhotoAndNamesShowInCallerIds()
    {
        AgendaInterna.Info i = AgendaInterna.Agenda.Locate("201");
        Assert.Equal("Portaria", i.nome);
        Assert.Equal(24, i.Image.Width);
        // An unknown extension still yields an Info, with a null nome.
        Assert.Null(AgendaInterna.Agenda.Locate("999").nome);

        // With names loaded from none.xml, SIP index 1 shows its default label. After the
        // fixture's names command delivers the names, that index shows the received name, and 0xff
        // shows no prefix at all.
        Naming.Load(Profile.Path + "none.xml");
        Assert.Equal("SIP 01: 123", new IdcString("123", 1).ToString());
        mesa.Command("names");
        Assert.True(MesaFixture.WaitFor(() => Naming.Names.SipIntegrado[0] == "Filial SP"));
        Assert.Equal("Filial SP: 123", new IdcString("123", 1).ToString());
        Assert.Equal("123", new IdcString("123", 0xff).ToString());
    }

    [Fact]
    public void WindowAddsEditsAndRemovesEntriesOfA01()
    {
        AgendaWindow w = mesa.Open<AgendaWindow>();
        TextBox[] t = null;
        ListView l = null;
        // Buttons are found by their resource text, and clicks run on the UI thread through
        // mesa.Ui.
        System.Action<string> click = b => mesa.Ui(() => w.Controls.OfType<Button>().First(x => x.Text == b).PerformClick());
        // The text boxes are used in control order: [0] is the search filter, [1] the name, [2]
        // the number.
        mesa.Ui(() => { t = w.Controls.OfType<TextBox>().ToArray(); l = w.Controls.OfType<ListView>().First(); });
        mesa.Ui(() => { t[1].Text = "Zeca"; t[2].Text = "33221100"; });
        click(AgendaResource.ag_Add);
        mesa.Ui(() => { t[0].Text = "Zeca"; });
        click(AgendaResource.ag_Search);
        mesa.Ui(() => { l.Items[0].Selected = true; t[1].Text = "Zeca Silva"; });
        click(AgendaResource.ag_Edit);
        // A separate AgendaDB reads the file to prove the window saved it. Create is called again
        // after the erase because each instance holds its own loaded copy.
        var db = new Norrezo.Agenda.AgendaDB(Profile.Path + "data/A01.xml");
        db.Create();
        Assert.Equal("Zeca Silva", db.Find("33221100"));
        mesa.Ui(() => { l.Items[0].Selected = true; });
        click(AgendaResource.ag_Erase);
        db.Create();
        Assert.Equal("", db.Find("33221100"));
        mesa.Ui(() => w.Close());
    }
}
