/*
 * Runs the client side of the network link to the central station. Connect opens a socket, wraps
 * it in NetProt and sends the open request; every packet then arrives in OnMessage, which picks a
 * handler from the Decoders table by packet type. The handlers carry out the opening steps (setup,
 * version check, file download), the billing tables, live settings changes, chat and self-upgrade,
 * and they report back through MesaMP.Mesa. The static flags filled in during setup and later
 * updates are shared with the rest of the program. A disconnect closes any half-received file and
 * restarts reconnection, unless Disconnect asked for it.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Net;
using System.Timers;

using Norrezo.MesaMP.Com32.Sockets;
using Norrezo.PABX;
using Updater;

namespace Norrezo.MesaMP.Com32.Network
{
    class NetworkClient
    {
        /// <summary>
        /// Null until Connect succeeds; Send and Disconnect check for null, but the packet handlers
        /// assume it is set.
        /// </summary>
        NetProt prot;

        /// <summary>
        /// These static flags are set from the Setup packet and again from ClientData updates, and
        /// other code reads them.
        /// </summary>
        public static bool ClickDireita;
        public static bool Bilhetagem;
        public static bool BilPriv;
        public static bool EnableChat;

        /// <summary>
        /// Set by Disconnect so that ClientDisconnected can tell a requested close from a dropped
        /// link.
        /// </summary>
        private bool manual;

        #region Eventos
        public event DecodePacketEvent OnMesaMessage;
        #endregion

        #region Config Mesa
        /// <summary>
        /// The open-request timer resends only while this is zero or more; -1 stops the resends.
        /// </summary>
        int OpenAnswer = -1;
        #endregion

        private delegate void DecodeFunction(byte tipo, byte[] info);

        /// <summary>
        /// OnMessage indexes this array by the numeric NetworkProtocol value, so the order of
        /// entries must follow that enum.
        /// </summary>
        private readonly DecodeFunction[] Decoders;
        public NetworkClient()
        {
            Decoders = new DecodeFunction[]
            {
                ProcessMesa,
                ProcessFile,
                ProcessOpen,
                ProcessBilhete,
                ProcessUpdate,
                ProcessChat,
                ProcessUpgrade
            };
        }

        /// <summary>
        /// If the socket returns a non-zero error code, the method returns false and touches no
        /// state.
        /// </summary>
        public bool Connect(string host, int port)
        {
            manual = false;

            ClientSocket s = new ClientSocket();
            s.OnDisconnected += ClientDisconnected;
            int ec = s.Connect(host, port);
            if (ec != 0)
            {
                return false;
            }

            #region Mesa
            // Reconnect attempts stop only once a socket is really connected.
            MesaMP.Mesa.StopReconnectTimer();
            #endregion

            prot = new NetProt(s);
            // The packet handler is attached before RequestOpen, so no reply can arrive with
            // nothing listening.
            prot.OnNetworkPacket += new NetworkPacketEvent(OnMessage);
            RequestOpen();

            return true;
        }

        public void RequestOpen()
        {
            string host = string.Empty;
            try 
            { 
                // If the host name lookup fails, an empty name is sent.
                host = Dns.GetHostName(); 
            }
            catch { }

            // A positive count goes back to zero before each request; -1 stays as it is.
            if (OpenAnswer > 0) { OpenAnswer = 0; }
            prot.Send(NetworkProtocol.Open, (byte)NetProtOpen.RequestVersion, Encoding.ASCII.GetBytes(host));

            // Each call makes a new one-shot 1500 ms timer that checks OpenAnswer once when it
            // fires.
            System.Timers.Timer requestAnswer = new System.Timers.Timer(1500);
            requestAnswer.Elapsed += OpenTimerElapsed;
            requestAnswer.AutoReset = false;
            requestAnswer.Enabled = true;            
        }

        void OpenTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (OpenAnswer >= 0)
            {
                // When the count passes 5 it becomes -1, so this request is the last one sent by
                // the timer.
                if (++OpenAnswer > 5) { OpenAnswer = -1; }
                RequestOpen();
            }
        }

        public void Disconnect()
        {
            if (prot != null)
            {
                manual = true;
                prot.Disconnect();
            }
        }

        /// <summary>
        /// Ending the file transfer here closes the output file, so a broken download does not keep
        /// it locked.
        /// </summary>
        public void ClientDisconnected(ClientSocket socket)
        {
            if (!manual)
            {
                MesaMP.Mesa.StartReconnectTimer();
            }
            ProcessFile((byte)NetProtFile.End, null);
            MesaMP.Mesa.FechaComunicacao();
        }

        public void Send(byte comando, byte[] info)
        {
            if (prot != null)
            {
                prot.Send(NetworkProtocol.Mesa, comando, info);
            }
        }

        public void Send(NetworkProtocol cmd, byte idn, byte[] info)
        {
            if (prot != null)
            {
                prot.Send(cmd, idn, info);
            }
        }

        private void OnMessage(NetProt decoder)
        {
            MesaMP.Mesa.StopReconnectTimer();
            NetworkProtocol tipo = decoder.Tipo;
            if (tipo < NetworkProtocol.End)
            {
                // Types at or above End are dropped; every other type runs its handler with the
                // packet's id byte and payload.
                Decoders[(int)tipo](decoder.Id, decoder.Info);
            }
        }

        #region Decode Funcoes

        private void ProcessMesa(byte tipo, byte[] info)
        {
            if (OnMesaMessage != null)
            {
                OnMesaMessage(Protocol.Enderecos.BROADCAST, (Protocol.Comandos)tipo, info);
            }
        }

        BinaryWriter receiver;
        /// <summary>
        /// Files arrive as one Begin packet with the name, then Data packets, then End. Only one
        /// file can be open at a time.
        /// </summary>
        private void ProcessFile(byte tipo, byte[] info)
        {
            NetProtFile p = (NetProtFile)tipo;
            switch (p)
            {
                case NetProtFile.Begin:
                    // A file still open from a transfer that never ended is closed first.
                    if (receiver != null)
                    {
                        receiver.Close();
                    }
                    string file = ResolveReceivedFile(Encoding.ASCII.GetString(info));
                    // If the name resolves outside the profile folder, receiver stays null and the
                    // Data packets that follow are thrown away.
                    if (file == null)
                    {
                        receiver = null;
                        break;
                    }
                    // FileMode.Create overwrites any existing file. FileShare.None keeps others
                    // from opening it until End closes it.
                    receiver = new BinaryWriter(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None));
                    break;
                case NetProtFile.Data:
                    if (receiver != null)
                    {
                        receiver.Write(info);
                    }
                    break;
                case NetProtFile.End:
                // Unknown sub-types are treated like End, so a stray packet closes the current
                // file.
                default:
                    if (receiver != null)
                    {
                        receiver.Close();
                    }
                    receiver = null;
                    break;
            }
        }

        private static string ResolveReceivedFile(string name)
        {
            // Adding "x" and taking the directory turns the profile path into its folder. For
            // example, Profile.Path "C:\p\" gives "C:\p".
            string basePath = Path.GetDirectoryName(Path.GetFullPath(Config.Profile.Path + "x"));
            // The trailing separator stops a sibling folder such as "C:\p2" from passing the
            // prefix test.
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Config.Profile.Path + name);
            // For example, the name "a.bin" becomes "C:\p\a.bin" and is kept, while "..\a.bin"
            // becomes "C:\a.bin" and gives null. The comparison ignores case.
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        private void ProcessOpen(byte tipo, byte[] info)
        {
            NetProtOpen p = (NetProtOpen)tipo;
            switch (p)
            {
                case NetProtOpen.Reject:            //Erro     
                    OpenAnswer = -1;
                    MesaMP.Mesa.FechaComunicacao();
                    MesaMP.Mesa.ShowErro(Resource.connRefused);
                    break;

                case NetProtOpen.Setup:             //Solicitacao Setup
                    OpenAnswer = -1;
                    // Setup payload layout: bytes 0 and 1 go to Protocol.cPorta, byte 2 is the
                    // billing mode, bytes 3 and 4 are flags compared with NetProt.True, and bytes
                    // 5 onward are the extension text.
                    int ID = Protocol.cPorta(info[0], info[1]);
                    Bilhetagem = info[2] != NetProt.SemBil;
                    BilPriv = info[2] == NetProt.BilPriv;
                    ClickDireita = info[3] == NetProt.True;
                    EnableChat = info[4] == NetProt.True;
                    StringBuilder extensao = new StringBuilder();
                    // Each byte becomes one char, so the extension text must be single-byte.
                    for (int i = 5; i < info.Length; ++i)
                    {
                        extensao.Append((char)info[i]);
                    }
                    Config.Configuracao.Comunicacao.Ramal = extensao.ToString();

                    Comunicacao.Com32.UpdateID(ID);
                    // The file list is requested only after the station id has been updated.
                    prot.Send(NetworkProtocol.Open, (byte)NetProtOpen.AskFiles);
                    break;

                case NetProtOpen.VersionInfo:
                    // Byte 0 names the station's PABX model, and it must be the one paired with
                    // this client's Vals.Pabx. Any other pairing, or a new model with no line
                    // here, is refused further down.
                    if ((info[0] == NetProt.IDXT74IP && Vals.Pabx == Model.XIP230) ||
                        (info[0] == NetProt.IDG703 && Vals.Pabx == Model.XIP220GIGA) ||
                        (info[0] == NetProt.IDG703E && Vals.Pabx == Model.XIP220GIGAL) ||
                        (info[0] == NetProt.IDXIP270 && Vals.Pabx == Model.XIP270) ||
                        (info[0] == NetProt.IDXIP500 && Vals.Pabx == Model.XIP500) ||
                        (info[0] == NetProt.IDXIP220 && Vals.Pabx == Model.XIP220) ||
                        (info[0] == NetProt.IDXIP240 && Vals.Pabx == Model.XIP240) ||
                        (info[0] == NetProt.IDXT100 && Vals.Pabx == Model.XT100) ||
                        (info[0] == NetProt.IDXT160 && Vals.Pabx == Model.XT160) ||
                        (info[0] == NetProt.IDXT320 && Vals.Pabx == Model.XT320) ||
                        (info[0] == NetProt.IDXT74LITE && Vals.Pabx == Model.XIP230LITE) ||
                        (info[0] == NetProt.IDXIP220LITE && Vals.Pabx == Model.XIP220LITE) ||
                        (info[0] == NetProt.IDGSMLITE && Vals.Pabx == Model.XIP220GSMLITE) ||
                        (info[0] == NetProt.IDGSM4 && Vals.Pabx == Model.XIP220GSM)
                        )
                    {
                        StringBuilder Version = new StringBuilder();
                        for (int i = 1; i < info.Length; ++i)
                        {
                            Version.Append((char)info[i]);
                        }
                        // The remaining bytes must equal this version text exactly; anything else
                        // leads to the question below.
                        if (Version.ToString() == "5.4.4")
                        {
                            prot.Send(NetworkProtocol.Open, (byte)NetProtOpen.BeginFiles);
                        }
                        else
                        {
                            StringBuilder Pergunta = new StringBuilder();
                            Pergunta.Append(Resource.versaoErrada);
                            Pergunta.Append(" " + Version.ToString() + ".\n");
                            Pergunta.Append(Resource.askVer);

                            // The answer comes in a callback: Yes asks the station to start an
                            // upgrade, and No closes the link.
                            MesaMP.Mesa.Question(Pergunta.ToString(), (resp) => {
                                if (resp == DialogResult.Yes)
                                {
                                    prot.Send(NetworkProtocol.Upgrade, (byte)NetProtUpgrade.RequestUpgrade);
                                }
                                else
                                {
                                    MesaMP.Mesa.FechaComunicacao();
                                }
                            });
                        }
                    }
                    else
                    {
                        MesaMP.Mesa.FechaComunicacao();
                        MesaMP.Mesa.ShowErro(Resource.ErroMesaId);
                    }
                    break;

                case NetProtOpen.EndFiles:          //Final
                    MesaMP.Mesa.FinalizaAberturaComunic();
                    break;
            }
        }

        #region Bilhete
        public delegate void OnReceiveTableEvent(string tabela);
        public event OnReceiveTableEvent OnReceiveTable;

        public delegate void OnFinishFileEvent();
        public event OnFinishFileEvent OnFinishFile;

        private void ProcessBilhete(byte tipo, byte[] info)
        {
            NetProtBilhete b = (NetProtBilhete)tipo;
            switch (b)
            {
                case NetProtBilhete.Tabela:
                    // Each table arrives as ASCII text and goes to whoever subscribed at that
                    // moment.
                    OnReceiveTable?.Invoke(Encoding.ASCII.GetString(info));
                    break;

                case NetProtBilhete.FimTabelas:
                    // Subscribers are cleared after the last table, so each request must subscribe
                    // again.
                    OnReceiveTable = null;
                    MesaMP.Mesa.ComMsgFecha();
                    break;

                case NetProtBilhete.Erro:
                    MesaMP.Mesa.ComMsgFecha();
                    MesaMP.Mesa.ShowErro(Resource.SrvNaoDisp);
                    break;

                case NetProtBilhete.EndFile:
                    MesaMP.Mesa.ComMsgFecha();
                    // Subscribers are called once and then cleared, like the table event.
                    OnFinishFile?.Invoke();
                    OnFinishFile = null;
                    break;
            }
        }
        #endregion

        private void ProcessUpdate(byte tipo, byte[] info)
        {
            NetProtUpdate u = (NetProtUpdate)tipo;
            switch (u)
            {
                case NetProtUpdate.ClientData:
                    // ClientData uses the same flags as Setup but starts at byte 0, with no port
                    // bytes in front.
                    Bilhetagem = info[0] != NetProt.SemBil;
                    BilPriv = info[0] == NetProt.BilPriv;
                    ClickDireita = info[1] == NetProt.True;
                    EnableChat = info[2] == NetProt.True;
                    if (!EnableChat)
                    {
                        Form[] janelas = MesaMP.Mesa.OpenWindows;
                        for (int i = 0; i < janelas.Length; ++i)
                        {
                            if (janelas[i] is Monitoracao.Chat.Chat)
                            {
                                // Invoke runs Close on each chat window's own UI thread, as
                                // WinForms requires for calls from other threads.
                                janelas[i].Invoke(new MethodInvoker(janelas[i].Close));
                            }
                        }
                    }
                    else
                    {
                        Monitoracao.Chat.Chat.InitializeSystem();
                    }
                    MesaMP.Mesa.UpdateServico(true);
                    break;                

                case NetProtUpdate.Refresh:
                    Monitoracao.MesaStatus.Load();
                    // The status file is deleted once it has been loaded, so it is read only once.
                    File.Delete(Monitoracao.MesaStatus.FileName);
                    break;

                case NetProtUpdate.Agenda:
                    Agenda.AgendaInterna.Agenda.Initialize(MesaMP.clientAgnd);
                    Monitoracao.Chat.Chat.UpdateTags();
                    break;

                case NetProtUpdate.Names:
                    Config.Naming.Load(MesaMP.clientNams);
                    // The menu update runs on the main form's thread through Invoke.
                    MesaMP.Mesa.Invoke(new MethodInvoker(MesaMP.Mesa.UpdateMenuNames));
                    break;
            }
        }

        private void ProcessChat(byte tipo, byte[] info)
        {
            NetProtChat c = (NetProtChat)tipo;
            Monitoracao.Chat.Chat.DecodedData cdata;
            switch (c)
            {
                case NetProtChat.Peers:
                    cdata = Monitoracao.Chat.Chat.Decode(info);
                    Monitoracao.Chat.Chat.AddPeer(cdata.destiny, cdata.estado);
                    break;

                case NetProtChat.EndPeers:
                    // Once the peer list is complete, the client announces its own logon with the
                    // configured chat state.
                    prot.Send(NetworkProtocol.Chat, (byte)NetProtChat.Logon,
                        Monitoracao.Chat.Chat.Encode(0xFFFF, Config.Configuracao.Chat.Estado));
                    break;

                case NetProtChat.UpdateStatus:
                    cdata = Monitoracao.Chat.Chat.Decode(info);
                    Monitoracao.Chat.Chat.UpdatePeerStatus(cdata.destiny, cdata.estado);
                    break;

                case NetProtChat.UpdateBlob:
                    cdata = Monitoracao.Chat.Chat.Decode(info);
                    Monitoracao.Chat.Chat.updateBlob(cdata.destiny, cdata.blob);
                    break;

                case NetProtChat.Logon:
                    cdata = Monitoracao.Chat.Chat.Decode(info);
                    Monitoracao.Chat.Chat.AddPeer(cdata.source, cdata.estado);
                    break;

                case NetProtChat.Logoff:
                    cdata = Monitoracao.Chat.Chat.Decode(info);
                    Monitoracao.Chat.Chat.RemovePeer(cdata.source);
                    break;

                case NetProtChat.Invite:
                    cdata = Monitoracao.Chat.Chat.Decode(info);
                    Monitoracao.Chat.Chat.ReceiveInvite(cdata.source);
                    break;

                case NetProtChat.Bye:
                    cdata = Monitoracao.Chat.Chat.Decode(info);
                    Monitoracao.Chat.Chat.ReceiveBye(cdata.source);
                    break;

                case NetProtChat.Message:
                    cdata = Monitoracao.Chat.Chat.Decode(info);
                    Monitoracao.Chat.Chat.ReceiveMessage(cdata.source, cdata.message);
                    break;
            }
        }

        private void ProcessUpgrade(byte tipo, byte[] info)
        {
            NetProtUpgrade u = (NetProtUpgrade)tipo;
            // Other upgrade sub-types are ignored here.
            if (u == NetProtUpgrade.StartUpgrade)
            {
                if(File.Exists("Updater.exe"))
                {
                    File.Delete("Updater.exe");
                }
                // This expects packet.001 in the profile folder; File.Move throws if it is
                // missing. Any old Updater.exe was deleted first because File.Move will not
                // overwrite.
                File.Move(Config.Profile.Path + "packet.001", "Updater.exe");
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
                if (File.Exists("uLaunch.exe")) { p.StartInfo.FileName = "uLaunch"; }
                else
                {
                    p.StartInfo.FileName = "Updater.exe";
                    // The "runas" verb with shell execute asks for elevation when the system is
                    // Vista.
                    if (Platform.IsVista) { p.StartInfo.Verb = "runas"; }
                    p.StartInfo.UseShellExecute = true;
                }
                p.Start();

                // The main window closes right after the updater starts, so the program does not
                // keep running alongside it.
                MesaMP.Mesa.Close();
            }
        }
        #endregion
    }
}
