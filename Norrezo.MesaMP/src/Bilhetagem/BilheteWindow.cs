/*
 * Lists the call records of one month's table file. In server mode, the table names come straight
 * from the bil*.dat files in the profile's data folder, and a chosen table opens at once. In
 * client mode, both the names and the chosen file are asked of the server; its answers arrive on
 * the link's thread and are moved to the window's thread with BeginInvoke. Abre decrypts the file
 * into a DataSet, and Lista rebuilds the list through the selected filter, so changing the filter
 * never reloads the file. The delegates added to the network client are kept in fields so that
 * FormClosed can remove them.
 */
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Norrezo.MesaMP.Com32.Network;
using Norrezo.MesaMP.Config;
using Norrezo.MesaMP.Crypt;
using Updater;
using Com = Norrezo.MesaMP.Com32.Comunicacao.Com32;

namespace Norrezo.MesaMP.Bilhetagem
{
    /// <summary>
    /// Call records of a month's table: the server's (client mode) or the local ones (server
    /// mode), listed through a filter on their flags.
    /// </summary>
    public class BilheteWindow : Form
    {
        private readonly ComboBox tabelas, filtro;
        private readonly ListBox lista;
        private DataSet tabela;
        /// <summary>
        /// Kept so the same delegate instances can be removed from Com.Network when the window
        /// closes.
        /// </summary>
        private NetworkClient.OnReceiveTableEvent recebe;
        private NetworkClient.OnFinishFileEvent fim;

        private static readonly string[] filtros = {
            "", Bilhete.SqlFlagSet(Bilhete.Flags.Entrada), Bilhete.SqlFlagClr(Bilhete.Flags.Entrada),
            Bilhete.SqlFlagSet(Bilhete.Flags.Transferencia), Bilhete.SqlFlagSet(Bilhete.Flags.CodConta),
            Bilhete.SqlFlagSet(Bilhete.Flags.GuardaNoturno)
        };

        public BilheteWindow()
        {
            Text = "Bilhetes";
            ClientSize = new Size(640, 360);
            tabelas = new ComboBox { Location = new Point(8, 8), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            filtro = new ComboBox { Location = new Point(216, 8), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            filtro.Items.AddRange(new object[] { "Todos", "Entrada", "Saída", "Transferência", "Código de conta", "Guarda noturna" });
            // Starting at index 0 keeps filtros[filtro.SelectedIndex] valid in Lista, even before
            // the user picks a filter.
            filtro.SelectedIndex = 0;
            lista = new ListBox { Location = new Point(8, 40), Size = new Size(624, 312), Font = new Font(FontFamily.GenericMonospace, 9) };
            Controls.AddRange(new Control[] { tabelas, filtro, lista });
            tabelas.SelectedIndexChanged += (s, e) => Pede((string)tabelas.SelectedItem);
            filtro.SelectedIndexChanged += (s, e) => Lista();
            Load += (s, e) => PedeTabelas();
            // A closed window leaves no handler on the link.
            FormClosed += (s, e) => { if (Com.Network != null) { Com.Network.OnReceiveTable -= recebe; Com.Network.OnFinishFile -= fim; } };
        }

        /// <summary>
        /// Builds the path of a table inside the profile's data folder; for example, "bil01.dat"
        /// becomes Profile.Path + "data/bil01.dat".
        /// </summary>
        private static string Arquivo(string nome) { return Profile.Path + "data/" + nome; }

        private void PedeTabelas()
        {
            if (Configuracao.Comunicacao.Server)
            {
                foreach (string f in Directory.GetFiles(Profile.Path + "data", "bil*.dat"))
                    tabelas.Items.Add(Path.GetFileName(f));
                return;
            }
            // Adds each table name the server sends to the combo box as it arrives, on the
            // window's thread.
            Com.Network.OnReceiveTable += recebe = t => BeginInvoke(new MethodInvoker(() => tabelas.Items.Add(t)));
            MesaMP.Mesa.ComMsgAbre("Aguarde...");
            Com.Network.Send(NetworkProtocol.Bilhete, (byte)NetProtBilhete.AskTables, null);
        }

        private void Pede(string nome)
        {
            if (Configuracao.Comunicacao.Server) { Abre(nome); return; }
            // The table is opened only once the server signals that the file has finished. The
            // lambda captures nome, so Abre reads the table that was asked for.
            Com.Network.OnFinishFile += fim = () => BeginInvoke(new MethodInvoker(() => Abre(nome)));
            MesaMP.Mesa.ComMsgAbre("Aguarde...");
            Com.Network.Send(NetworkProtocol.Bilhete, (byte)NetProtBilhete.AskTable, Encoding.ASCII.GetBytes(nome));
        }

        private void Abre(string nome)
        {
            // Uses a fresh DataSet with Bilhete's schema each time, so rows of a previous table
            // never mix in.
            tabela = Bilhete.CreateDataSet();
            CryptDB.Decrypt(ref tabela, Arquivo(nome));
            Lista();
        }

        private void Lista()
        {
            lista.Items.Clear();
            if (tabela == null) return;
            DataView v = new DataView(tabela.Tables["bil"]) { RowFilter = filtros[filtro.SelectedIndex] };
            foreach (DataRowView r in v)
            {
                // Each filtered row is turned into a Bilhete and shown through ToString(true). The
                // list's monospace font keeps the columns of these lines aligned.
                Bilhete b = new Bilhete();
                b.FromRow(r);
                lista.Items.Add(b.ToString(true));
            }
        }
    }
}
