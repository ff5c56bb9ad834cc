/*
 * The main form, and the hub that the rest of the program calls through the static Mesa. On Load,
 * it opens the external phone book, the Tarifador and the link; if the link fails, a one-shot
 * 5-second timer retries Com32.Open until it succeeds. The link's threads report here: opening
 * finished, errors, ring, hook and indicator changes. Every such method moves its UI work through
 * Ui. FinalizaAberturaComunic loads the configuration, names and internal directory and rebuilds
 * MesaStatus before marking the link ready. The menu opens each tool window once, as an owned
 * form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Norrezo.MesaMP.Agenda;
using Norrezo.MesaMP.Bilhetagem;
using Norrezo.MesaMP.Com32.Comunicacao;
using Norrezo.MesaMP.Config;
using Norrezo.MesaMP.Eeprom;
using Norrezo.MesaMP.Monitoracao;
using Norrezo.MesaMP.Operacao;
using Norrezo.OEM;

namespace Norrezo.MesaMP
{
    /// <summary>
    /// The console's main window: connection, indicators, ring notice and the menu of windows.
    /// </summary>
    public class MesaMP : Form
    {
        /// <summary>
        /// Set by the constructor. Com32 and the tool windows reach the form through it, so it is
        /// null until the form exists.
        /// </summary>
        public static MesaMP Mesa;

        /// <summary>The internal directory and the names file the server sends.</summary>
        public static string clientAgnd { get { return Profile.Path + "data/agnd.xml"; } }
        public static string clientNams { get { return Profile.Path + "data/nams.xml"; } }

        public enum MesaImage
        {
            showServicoNot, showServicoDiu, hideTrExec, showTrExec, showBatHalf, showBatFull, hideBat,
            showBufBil, hideBufBil, showSN, showSNOff
        }

        /// <summary>
        /// AutoReset false makes the timer fire once per Start. Elapsed starts it again after each
        /// failed Open, so retries come every 5 seconds until one succeeds.
        /// </summary>
        private readonly System.Timers.Timer reconnect = new System.Timers.Timer(5000) { AutoReset = false };
        private Form aguarde;

        private MenuStrip menu;
        private ToolStripMenuItem chat, bilhetes;
        private Label conexao, servico, gancho, trExec, bateria, bufBil, mensagem, ring;
        private PictureBox logo, foto;

        public MesaMP()
        {
            Mesa = this;
            InitializeComponent();
            reconnect.Elapsed += (s, e) => { if (!Com32.Comunicacao.Com32.Open()) reconnect.Start(); };
            // Messages from the PABX's refreshes are shown as their numeric code in the bottom
            // label.
            Com32.Comunicacao.Com32.Refresh.MessageCallback = m => Ui(() => mensagem.Text = "PABX: " + (int)m);
        }

        private void MesaMP_Load(object sender, EventArgs e)
        {
            AgendaExterna.Agenda.Initialize();
            Tarifador.Open();
            // When the first attempt fails, the timer takes over. A successful server-mode Open
            // stops the timer itself.
            if (!Com32.Comunicacao.Com32.Open())
                StartReconnectTimer();
        }

        private void MesaMP_FormClosed(object sender, FormClosedEventArgs e)
        {
            reconnect.Stop();
            Com32.Comunicacao.Com32.Close();
            Tarifador.Close();
        }

        /// <summary>
        /// Runs on the window's thread; callers come from the link's threads.
        /// </summary>
        private void Ui(Action a)
        {
            // BeginInvoke queues the action and returns at once, so callers on the link's threads
            // never wait for the window. On the window's thread, the action runs immediately.
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }

        #region Comunicação
        public void StartReconnectTimer() { reconnect.Start(); }

        public void StopReconnectTimer() { reconnect.Stop(); }

        public void FechaComunicacao()
        {
            // Cleared before the link closes, so code that reads FimInicializa stops treating the
            // link as ready.
            Com32.Comunicacao.Com32.FimInicializa = false;
            Com32.Comunicacao.Com32.Close();
            Ui(() => conexao.Text = "Desconectado");
        }

        /// <summary>
        /// The configuration has arrived: loads it, builds the status and starts taking updates.
        /// </summary>
        public void FinalizaAberturaComunic()
        {
            // The configuration loads first, because the connection text below reads NumFlex from
            // InterfacePabx.Eeprom. FimInicializa becomes true only after everything is loaded.
            InterfacePabx.Load(Profile.Path + "data/e2prom.xml");
            Naming.Load(clientNams);
            AgendaInterna.Agenda.Initialize(clientAgnd);
            MesaStatus.Status = new MesaStatus();
            Com32.Comunicacao.Com32.FimInicializa = true;
            Ui(() => {
                conexao.Text = "Conectado: " + InterfacePabx.Eeprom.NumFlex.GetNum(Com32.Comunicacao.Com32.QuemSouEu);
                UpdateServico(true);
                // Redraws the open tool windows so they show the new configuration.
                foreach (Form f in OpenWindows) f.Refresh();
            });
        }

        /// <summary>
        /// The PABX changed its configuration: asks for it again (client) or reloads it (server).
        /// </summary>
        public void AskForE2prom()
        {
            if (Configuracao.Comunicacao.Server)
                FinalizaAberturaComunic();
            else
                Com32.Comunicacao.Com32.Network.Send(Updater.NetworkProtocol.Open, (byte)Com32.Network.NetProtOpen.AskFiles, null);
        }

        public void ShowErro(string texto)
        {
            Ui(() => MessageBox.Show(this, texto, Text, MessageBoxButtons.OK, MessageBoxIcon.Error));
        }

        public void Question(string texto, Action<DialogResult> resposta)
        {
            // The answer reaches the callback on the window's thread. When called from another
            // thread, Question returns before the user answers.
            Ui(() => resposta(MessageBox.Show(this, texto, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)));
        }

        /// <summary>
        /// Shows a waiting message until ComMsgFecha.
        /// </summary>
        public void ComMsgAbre(string texto)
        {
            Ui(() => {
                // A modeless dialog owned by the main window, with no control box, so only
                // ComMsgFecha closes it.
                aguarde = new Form { Text = Text, Owner = this, Size = new Size(300, 80), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ControlBox = false };
                aguarde.Controls.Add(new Label { Text = texto, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                aguarde.Show();
            });
        }

        public void ComMsgFecha()
        {
            Ui(() => {
                // The null check lets ComMsgFecha run even when no waiting message is open.
                if (aguarde != null) aguarde.Close();
                aguarde = null;
            });
        }
        #endregion

        #region Indicadores
        public Form[] OpenWindows
        {
            // A closed message box stays among the owned forms under Mono.
            get { return Array.FindAll(OwnedForms, f => f.Visible); }
        }

        public void UpdateServico(bool ativo)
        {
            Ui(() => {
                MesaStatus s = MesaStatus.Status;
                // The service label shows only when the link is active and a status exists.
                servico.Visible = ativo && s != null;
                // The server's flags: chat, and its call records (server mode holds its own).
                chat.Enabled = Com32.Network.NetworkClient.EnableChat;
                // Call records are always enabled in server mode, which holds its own.
                bilhetes.Enabled = Configuracao.Comunicacao.Server || Com32.Network.NetworkClient.Bilhetagem;
                if (s != null)
                    servico.Text = (s.ServicoNoturno ? "Serviço noturno" : "Serviço diurno") + (s.ServicoAutomatico ? " (automático)" : "");
            });
        }

        public void UpdateMenuNames()
        {
            Ui(() => {
                foreach (Form f in OpenWindows)
                    if (f is MonitorSipBase) f.Refresh();
            });
        }

        public void AtualizaGancho(bool foraGancho)
        {
            Ui(() => gancho.Text = foraGancho ? "Fora do gancho" : "No gancho");
        }

        public void ShowRing(string texto, Image imagem)
        {
            Ui(() => {
                ring.Text = texto;
                foto.Image = imagem;
                ring.Visible = foto.Visible = true;
            });
        }

        public void UpdateImage(MesaImage img)
        {
            Ui(() => {
                switch (img)
                {
                    // The service-mode and SN images set the same text, so either kind of message
                    // updates one label.
                    case MesaImage.showServicoNot: case MesaImage.showSN: servico.Text = "Serviço noturno"; servico.Visible = true; break;
                    case MesaImage.showServicoDiu: case MesaImage.showSNOff: servico.Text = "Serviço diurno"; servico.Visible = true; break;
                    case MesaImage.showTrExec: trExec.Visible = true; break;
                    case MesaImage.hideTrExec: trExec.Visible = false; break;
                    case MesaImage.showBatFull: bateria.Text = "Bateria carregada"; bateria.Visible = true; break;
                    case MesaImage.showBatHalf: bateria.Text = "Bateria a meia carga"; bateria.Visible = true; break;
                    case MesaImage.hideBat: bateria.Visible = false; break;
                    case MesaImage.showBufBil: bufBil.Visible = true; break;
                    case MesaImage.hideBufBil: bufBil.Visible = false; break;
                }
            });
        }
        #endregion

        #region Janelas
        /// <summary>
        /// Keeps one window per type: an open instance is activated instead of being opened again.
        /// The Owner puts the new window among OwnedForms, where OpenWindows finds it.
        /// </summary>
        private void Abre<T>() where T : Form, new()
        {
            foreach (Form f in OpenWindows)
                if (f.GetType() == typeof(T)) { f.Activate(); return; }
            new T { Owner = this }.Show();
        }

        private ToolStripMenuItem Item(string texto, Action a)
        {
            return new ToolStripMenuItem(texto, null, (s, e) => a());
        }
        #endregion

        #region Designer
        /// <summary>
        /// Transparent labels are added straight to the form, over the company's background image.
        /// </summary>
        private Label Indicador(int x, int y, string texto, bool visivel)
        {
            Label l = new Label { Location = new Point(x, y), AutoSize = true, Text = texto, Visible = visivel, BackColor = Color.Transparent };
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// chat and bilhetes are kept from the menu so UpdateServico can enable them from the
        /// server's flags; each other item opens its window through Abre.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            menu = new MenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Monitores", null,
                Item("Ramais", Abre<MonitorKs>), Item(Monitoracao.MonitorResource.Grupo, Abre<MonitorRPG>),
                Item("Troncos", Abre<MonitorTrBase>), Item(Monitoracao.MonitorResource.SipInt, Abre<MonitorSipBase>),
                Item("Operadores", Abre<MonitorORBase>), Item("Fila", Abre<MonitorFila>)));
            menu.Items.Add(new ToolStripMenuItem("Operação", null,
                Item("Facilidades", Abre<Facilidades>), Item(Monitoracao.MonitorResource.ll_Text, Abre<Monitoracao.LigList.LigList>),
                chat = Item("Chat", Abre<Monitoracao.Chat.Chat>), Item("Agenda", Abre<AgendaWindow>), bilhetes = Item("Bilhetes", Abre<BilheteWindow>)));
            Controls.Add(menu);
            MainMenuStrip = menu;

            logo = new PictureBox { Location = new Point(12, 32), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom, Image = Company.Logo };
            foto = new PictureBox { Location = new Point(12, 104), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
            Controls.Add(logo);
            Controls.Add(foto);
            conexao = Indicador(90, 32, "Desconectado", true);
            gancho = Indicador(90, 52, "No gancho", true);
            servico = Indicador(90, 72, "", false);
            trExec = Indicador(260, 32, "Tronco executivo", false);
            bateria = Indicador(260, 52, "", false);
            bufBil = Indicador(260, 72, "Buffer de bilhetes cheio", false);
            ring = Indicador(90, 104, "", false);
            mensagem = Indicador(90, 150, "", true);

            this.BackColor = Company.BackColor;
            this.BackgroundImage = Company.Background;
            this.ClientSize = new Size(460, 180);
            this.Name = "MesaMP";
            this.Text = "MesaMP - " + Company.GetModelName();
            this.Load += new EventHandler(MesaMP_Load);
            this.FormClosed += new FormClosedEventHandler(MesaMP_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
