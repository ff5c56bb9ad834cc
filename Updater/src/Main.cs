/*
 * Runs a small window that connects to a configured server, asks for the setup files, saves each
 * streamed file under the working directory, then moves the received files over an installed copy
 * and exits. Main_Load reads the configuration and, half a second later on a timer thread, opens
 * the connection. From then on OnData, raised on the socket's receive thread, drives everything.
 * File packets must arrive in the order Begin, Length, Data..., End, because they share the single
 * receiver writer and the partial progress bar. An EndFiles packet starts the install step, and
 * any exception in packet handling shows its message and closes the application.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Timers;
using System.Drawing;
using System.Threading;

namespace Updater {
    /// <summary>
    /// Updater window. Touches to its controls from network or timer threads are marshalled through
    /// Invoke.
    /// </summary>
    public class Main : Form {
        private ConfigReader Cfg;
        /// <summary>
        /// Null until AbreComunicacao connects, and null again after OnDisconnect.
        /// </summary>
        private MesaClient Socket;
        private Resource Str;
        /// <summary>
        /// Set from the command line. When true, the final success message box is not shown.
        /// </summary>
        private bool skip_warn;
        /// <summary>
        /// Open only between a file's Begin packet and its closing packet; one file is received at
        /// a time.
        /// </summary>
        private BinaryWriter receiver;

        private System.ComponentModel.IContainer components;
        private NotifyIcon notifyIcon1;
        private ProgressBar totalProgress;
        private ProgressBar parcialProgress;
        private ListBox listBox1;

        /// <summary>
        /// The order matters: the received file named update.{i:D3} replaces entry i. For example,
        /// update.003 becomes TeeChart.Lite.dll and update.010 becomes MesaMP.exe.
        /// </summary>
        private static readonly string[] upgradeFiles = new string[] {
            "en/MesaMP.resources.dll",
            "es/MesaMP.resources.dll",
            "TeeChart.Lite.xml",
            "TeeChart.Lite.dll",
            "oem.dll",
            "pmodel.dll",
            "platform.dll",
            "platW.dll",
            "platL.dll",
            "uLaunch.exe",
            "MesaMP.exe"
        };

        #region Load, Init, DataIn
        /// <summary>
        /// Only a single argument equal to "nwarn" sets skip_warn; any other argument list leaves
        /// the warning on.
        /// </summary>
        public Main(string[] args) { 
            InitializeComponent();
            skip_warn    = args != null &&  args.Length==1  &&  args[0]=="nwarn";
        }

        /// <summary>
        /// Builds the config path &lt;ApplicationData&gt;/MesaMP[/sub]/data/mesamp.xml, where sub
        /// is the first line of uppath.txt. The file is deleted after reading, so it redirects only
        /// this one run. Messages are always English.
        /// </summary>
        private void Read() { 
            // carrega as configurações
            string mesapath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MesaMP");
            string uppath   = Path.Combine(mesapath, "uppath.txt");
            if (File.Exists(uppath)) { 
                using ( TextReader t = File.OpenText(uppath)) {
                    mesapath = Path.Combine(mesapath, t.ReadLine());
                }
                File.Delete(uppath);
            }
            Cfg      = new ConfigReader(Path.Combine(Path.Combine(mesapath, "data"), "mesamp.xml"));
            Str      = new Resource(Languages.eng);
            Log      = Str.ReadingCfg;
        }

        /// <summary>
        /// Appends a line to the log list and selects it so the newest entry stays in view. It runs
        /// the update on the UI thread when called from another thread.
        /// </summary>
        private string Log { 
            set { 
                MethodInvoker acao = new MethodInvoker( () => { 
                    listBox1.Items.Add(value);
                    listBox1.SelectedIndex = listBox1.Items.Count -1;
                });
                if (this.InvokeRequired) {
                    this.Invoke(acao);
                    return;
                }
                acao.Invoke();
            }
        }

        /// <summary>
        /// The leading 'x' is the marker listBox1_DrawItem uses to draw the line in red.
        /// </summary>
        private string Erro { set { Log = "x"+value; } }


        private void Main_Load(object sender, EventArgs e) {
            // Carega as configurações
            Read();

            // espera 500ms e depois tenta estabelecer conexão
            System.Timers.Timer relogio  = new System.Timers.Timer(500);
            relogio.AutoReset = false;
            // Elapsed fires on a thread-pool thread, so AbreComunicacao and everything it logs
            // must go through Log's Invoke path.
            relogio.Elapsed += (s, el) => { AbreComunicacao(); };
            relogio.Enabled = true;
        }

        /// <summary>
        /// Needed because listBox1 is OwnerDrawFixed. An item whose first character is 'x' is drawn
        /// in red without that character; every other item is drawn in black unchanged.
        /// </summary>
        private void listBox1_DrawItem(object sender, DrawItemEventArgs e) { 
            if ( e.Index >= 0 ) {
                string st = listBox1.Items[e.Index] as string;
                char c = st[0];
                if ( c == 'x') st = st.Substring(1);
                e.Graphics.DrawString(st, listBox1.Font, c=='x' ? Brushes.Red : Brushes.Black, e.Bounds.X, e.Bounds.Y+1);
            }
        }
        #endregion

        #region Comunicação
        /// <summary>
        /// Connects only when Cfg.Server is false, meaning an explicit address is configured.
        /// Connect returns 0 on success, and then the RequestSetup request is sent with an empty
        /// payload. Any other result only logs an error and leaves the window open.
        /// </summary>
        private void AbreComunicacao() {
            if (Cfg.Server == false) {
                // O Servidor foi explicitamente escolhido
                StringBuilder log = new StringBuilder();
                log.Append(Str.Connect);
                log.Append(Cfg.Address);
                log.Append(':');
                log.Append(Cfg.Port);
                Log = log.ToString();

                Socket = new MesaClient();
                Socket.OnData += new OnDataEvent(OnData);
                Socket.OnDisconnect += new OnDisconnectEvent(OnDisconnect);

                if (Socket.Connect(Cfg.Address, Cfg.Port) == 0) {
                    Socket.Send(NetProtUpgrade.RequestSetup, null);
                }
                else {
                    Erro = Str.NoServer;
                }           
            }
            else {
                Erro = Str.NoServer;
            }           
        }

        /// <summary>
        /// MesaClient raises this after it has already nulled its socket. The Disconnect call here
        /// therefore finds no socket and does not raise the event again.
        /// </summary>
        private void OnDisconnect() {
            Log = Str.Disconnected;
            Socket.Disconnect();
            Socket = null;
        }

        /// <summary>
        /// Runs on the socket receive thread, so progress bars are updated through Invoke. File
        /// writes happen directly on this thread.
        /// </summary>
        private void OnData(NetworkPacket data) {
            try {
                // TIPO = NetProtFile
                if (data.Tipo == NetworkProtocol.File) {
                    NetProtFile id = (NetProtFile)data.Id;

                    switch (id) {
                        case NetProtFile.Begin: {
                                // INICIO
                                string filename = Encoding.ASCII.GetString(data.Info);
                                // ResolveReceivePath throws for a name that resolves outside the
                                // working directory. The exception ends the application through
                                // the catch below.
                                receiver = new BinaryWriter(new FileStream(ResolveReceivePath(filename), FileMode.Create, FileAccess.Write, FileShare.None));
                                Log = Str.Receiving + filename;
                                break;
                            }
                        case NetProtFile.Length: {
                                // TAMANHO
                                this.Invoke(new MethodInvoker(() => {
                                    // The length is the 4-byte big-endian value sent before the
                                    // data. It becomes the bar maximum so each Data payload
                                    // advances the bar by its byte count.
                                    parcialProgress.Maximum = decodeLength(data.Info);
                                    parcialProgress.Value = 0;
                                }));
                                break;
                            }
                        case NetProtFile.Data: {
                                // DADOS
                                receiver.Write(data.Info);
                                this.Invoke(new MethodInvoker(() => {
                                    parcialProgress.Value += data.Info.Length;
                                }));
                                break;
                            }
                        // Every file id other than Begin, Length and Data closes the current file
                        // and counts one more finished file.
                        default: {
                                // FIM
                                receiver.Close();
                                receiver = null;
                                this.Invoke(new MethodInvoker(() => {
                                    totalProgress.Value += 1;
                                }));
                                break;
                            }
                    }
                }
                else if ( data.Tipo == NetworkProtocol.Upgrade ) { 
                    NetProtUpgrade protocolo = (NetProtUpgrade) data.Id;
                    if( protocolo ==  NetProtUpgrade.StartUpgrade ) { 
                        this.Invoke(new MethodInvoker(() => { 
                            // The first payload byte is the number of files expected, and each
                            // closed file adds 1 to the total bar.
                            totalProgress.Maximum = data.Info[0];
                            totalProgress.Value = 0;
                            parcialProgress.Value = 0;
                        }));
                    }
                    else if ( protocolo == NetProtUpgrade.EndFiles  ) { 
                        this.Invoke(new MethodInvoker(() => { 
                        totalProgress.Value = totalProgress.Maximum;
                        parcialProgress.Value =  parcialProgress.Maximum;
                        }));
                        Log = Str.Atualiza;

                        // 1. encontra onde o mesamp e instalado
                        // 2. copia o novo mesamp sobre os arquivos antigos
                        string destino = "";
                        // rinfo.dat in the working directory names the installed folder. Without
                        // it destino stays empty, and Path.Combine leaves each target as a
                        // relative name in the working directory.
                        if (File.Exists("rinfo.dat")) { 
                            using ( TextReader t = File.OpenText("rinfo.dat")) { 
                                destino = t.ReadLine();
                            }
                        }
                        // 2.1 faz a copia dos arquivos
                        for (var i = 0 ; i < upgradeFiles.Length  ; ++i ) { 
                            string final = Path.Combine(destino, upgradeFiles[i]);
                            string fonte = String.Format("update.{0:D3}", i);
                            // Only a file the server sent replaces the installed one; its folder
                            // (en/, es/) may not exist yet.
                            if ( File.Exists(fonte) ) { 
                                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(final)));
                                // File.Move does not overwrite an existing destination, so the
                                // installed file is deleted first.
                                File.Delete(final);
                                File.Move(fonte, final);
                            }
                        }

                        // 2.2 Por fim copia a si mesmo
                        try {
                            // Skipped when no destination is known, since the target would then be
                            // the running Updater.exe itself.
                            if (destino.Length > 0)
                                File.Copy("Updater.exe", Path.Combine(destino, "Updater.exe"), true);
                        }
                        catch { }
                        // 3. termina a fun
                        Log = Str.UpdateOk;
                        if ( !skip_warn )
                            MessageBox.Show(Str.UpdateOk, "Update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        // Runs after the optional message box is closed, ending the application
                        // once the install step has finished.
                        Application.Exit();
                    }
                }
            }
            catch (Exception e) {
                // deu o maior erro do mundo
                this.Invoke(new MethodInvoker(() => { 
                    MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); 
                } ));
                Application.Exit();
            }
        }

        /// <summary>
        /// Resolves the name against the current directory and requires the result to stay inside
        /// it. For example, "update.001" passes while "../x.dll" throws. The prefix keeps its
        /// trailing separator so a sibling folder like "app2" does not match "app"; the comparison
        /// ignores case.
        /// </summary>
        private static string ResolveReceivePath(string filename) {
            string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, filename));
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid file name: " + filename);
            return full;
        }

        /// <summary>
        /// Reads four bytes as a big-endian integer. For example, 00 01 02 03 gives 0x00010203 =
        /// 66051. The first byte is masked after the shift, so the top bit can make the result
        /// negative.
        /// </summary>
        private static int decodeLength(byte[] p) {
            int size = 0;
            size |= (int)(p[0] << 24 & 0xFF000000);
            size |= (p[1] << 16 & 0x00FF0000);
            size |= (p[2] << 08 & 0x0000FF00);
            size |= (p[3] & 0x000000FF);
            return size;
        }

        #endregion

        #region Designer
        /// <summary>
        /// Disposes the designer container, which owns notifyIcon1, so the tray icon is released
        /// with the form.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires Main_Load and the owner-draw handler; DrawMode.OwnerDrawFixed is what makes
        /// listBox1_DrawItem run at all.
        /// </summary>
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            notifyIcon1 = new NotifyIcon(components);
            totalProgress = new ProgressBar();
            parcialProgress = new ProgressBar();
            listBox1 = new ListBox();
            this.SuspendLayout();
            // notifyIcon1
            notifyIcon1.Icon = (Icon)resources.GetObject("notifyIcon1.Icon");
            notifyIcon1.Text = "MesaMP Updater";
            notifyIcon1.Visible = true;
            // totalProgress
            totalProgress.Location = new Point(12, 12);
            totalProgress.Name = "totalProgress";
            totalProgress.Size = new Size(573, 23);
            totalProgress.TabIndex = 0;
            // parcialProgress
            parcialProgress.Location = new Point(12, 41);
            parcialProgress.Name = "parcialProgress";
            parcialProgress.Size = new Size(573, 23);
            parcialProgress.TabIndex = 1;
            // listBox1
            listBox1.BackColor = SystemColors.Control;
            listBox1.BorderStyle = BorderStyle.FixedSingle;
            listBox1.DrawMode = DrawMode.OwnerDrawFixed;
            listBox1.FormattingEnabled = true;
            listBox1.Location = new Point(12, 70);
            listBox1.Name = "listBox1";
            listBox1.Size = new Size(573, 54);
            listBox1.TabIndex = 2;
            listBox1.DrawItem += new DrawItemEventHandler(listBox1_DrawItem);
            // Main
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(597, 145);
            this.Controls.Add(listBox1);
            this.Controls.Add(parcialProgress);
            this.Controls.Add(totalProgress);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Main";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "MesaMP Updater";
            this.Load += new EventHandler(Main_Load);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
