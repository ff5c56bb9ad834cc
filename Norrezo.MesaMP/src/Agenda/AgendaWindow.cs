/*
 * Shows the external phone book as a list filtered by the search box, with two text boxes that
 * fill from the selected row and feed the Add, Edit and Erase buttons. Every button ends by
 * calling Lista, so the list is rebuilt from AgendaExterna after each change. Each row's Tag
 * carries the entry's key, and Chave reads it back. The phone book is opened on Load with
 * Initialize(true) and released on FormClosed, so it is held only while the window exists.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Norrezo.MesaMP.Agenda
{
    /// <summary>
    /// The phone book (AgendaExterna): search, add, edit and remove its entries.
    /// </summary>
    public class AgendaWindow : Form
    {
        private readonly ListView lista;
        private readonly TextBox pesquisa, nome, numero;

        public AgendaWindow()
        {
            Text = "Agenda";
            ClientSize = new Size(420, 320);
            lista = new ListView { Location = new Point(8, 36), Size = new Size(404, 200), View = View.Details, FullRowSelect = true, MultiSelect = false };
            lista.Columns.Add(AgendaResource.ma_Nome, 220);
            lista.Columns.Add("", 170);
            // Selecting a row copies its name and number into the edit boxes. A selection count of
            // 0, which also occurs while the selection moves, leaves the boxes as they are.
            lista.SelectedIndexChanged += (s, e) => {
                if (lista.SelectedItems.Count == 0) return;
                nome.Text = lista.SelectedItems[0].Text;
                numero.Text = lista.SelectedItems[0].SubItems[1].Text;
            };
            pesquisa = new TextBox { Location = new Point(8, 8), Width = 300 };
            nome = new TextBox { Location = new Point(8, 248), Width = 220 };
            numero = new TextBox { Location = new Point(236, 248), Width = 176 };
            Controls.AddRange(new Control[] { lista, pesquisa, nome, numero,
                Botao(AgendaResource.ag_Search, 316, 6, Lista),
                Botao(AgendaResource.ag_Add, 8, 282, () => { AgendaExterna.Agenda.Insert(nome.Text, numero.Text); Lista(); }),
                Botao(AgendaResource.ag_Edit, 112, 282, () => { if (Chave >= 0) AgendaExterna.Agenda.Edit(Chave, nome.Text, numero.Text); Lista(); }),
                Botao(AgendaResource.ag_Erase, 216, 282, () => { if (Chave >= 0) AgendaExterna.Agenda.Remove(Chave); Lista(); }) });
            // Initialize has to run before the first Lista, because Lista queries the phone book.
            Load += (s, e) => { AgendaExterna.Agenda.Initialize(true); Lista(); };
            FormClosed += (s, e) => AgendaExterna.Agenda.Release();
        }

        private Button Botao(string texto, int x, int y, System.Action a)
        {
            Button b = new Button { Text = texto, Location = new Point(x, y), Width = 96 };
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// Returns the key of the selected entry, taken from the Tag that Lista stored. It is -1
        /// when no row is selected, and then Edit and Erase only refresh the list.
        /// </summary>
        private int Chave
        {
            get { return lista.SelectedItems.Count == 0 ? -1 : (int)lista.SelectedItems[0].Tag; }
        }

        /// <summary>
        /// Each row that Items returns is a string array of key, name and number, in that order. A
        /// null result leaves the list empty.
        /// </summary>
        private void Lista()
        {
            lista.Items.Clear();
            var itens = AgendaExterna.Agenda.Items(pesquisa.Text);
            if (itens == null) return;
            foreach (string[] i in itens)
                lista.Items.Add(new ListViewItem(new[] { i[1], i[2] }) { Tag = int.Parse(i[0]) });
        }
    }
}
