/*
 * Decodes PABX refresh packets into per-extension and per-trunk status in MesaStatus, and redraws
 * the affected cells in any open monitor windows. Process walks the byte buffer, reads a command
 * byte, and sends each entry to the handler at that command's index in pFunc. Each handler applies
 * its entry and returns how many bytes the entry used, which moves the cursor to the next entry. A
 * spontaneous packet carries one command for the whole buffer; a non-spontaneous one is a series
 * of length-prefixed blocks, each with its own command. Handlers share the Tr field and the global
 * MesaStatus and Eeprom state, and nothing is parsed until Com32 reports initialisation finished.
 */
using Norrezo.MesaMP.Monitoracao;
using Norrezo.PABX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Norrezo.MesaMP.Config;
using Norrezo.MesaMP.Agenda;
using Norrezo.MesaMP.Operacao;
using System.Drawing;
using System.Threading;
using Norrezo.MesaMP.Monitoracao.LigList;

namespace Norrezo.MesaMP.Com32
{
    internal class RefreshParser
    {
        /// <summary>
        /// Signature of the callback that receives a MensagemPabx code read from a QUALMENSAGEM
        /// entry.
        /// </summary>
        public delegate void MensagemEvent(MensagemPabx what);

        /// <summary>
        /// Handler for one entry: it reads s.Info starting at s.offset and returns the number of
        /// bytes the entry occupies, which Process adds to its cursor.
        /// </summary>
        private delegate int Ref(RefreshStruct s);

        private Ref[] pFunc;

        /// <summary>
        /// Per-entry view handed to a handler. Because it is a struct it is passed by copy, so a
        /// handler that changes porta only changes its own copy.
        /// </summary>
        private struct RefreshStruct
        {
            /// <summary>
            /// Port or address read from the entry's first two bytes, or 0 when only one byte of
            /// the block remains.
            /// </summary>
            public int porta;
            public bool espontanea;
            /// <summary>
            /// The whole received buffer, not just the entry; handlers index into it from offset.
            /// </summary>
            public byte[] Info;
            /// <summary>
            /// Index of the entry's first byte in Info.
            /// </summary>
            public int offset;
			/// <summary>
			/// Index of the last byte of the current block, as computed in Process.
			/// </summary>
			public int tamanho;
			public RefreshStruct(int p, bool e, byte[] I, int o, int t)
            {
                porta = p;
                espontanea = e;
                Info = I;
                offset = o;
				tamanho = t;
            }
        }
        /// <summary>
        /// Runs a MensagemEvent callback on a new thread so Process does not wait for it; the
        /// callback therefore runs on a thread of its own.
        /// </summary>
        private class ThreadWrapper
        {
            private readonly MensagemEvent callback;
            private readonly MensagemPabx value;
            private Thread thread;
            public ThreadWrapper(MensagemEvent cb, MensagemPabx val)
            {
                callback = cb;
                value = val;
                thread = new Thread(runner);
            }

            /// <summary>
            /// Call this only once, because a Thread can be started only one time.
            /// </summary>
            public void Run()
            {
                thread.Start();
            }

            private void runner()
            {
                callback(value);
            }
        }

        public RefreshParser()
        {
            // Each position in this array must equal its RefreshComando value, so reordering or
            // inserting entries would send commands to the wrong handler. TRCONFOUVIU at 44 reuses
            // pTRCONVERSANDO.
            pFunc = new Ref[] {
                new Ref(pRLIVRE),               /* RLIVRE 0               */
                new Ref(pROCUPESPLIVRE),        /* ROCUPESPLIVRE 1        */
                new Ref(pROCUPESPOCUP),         /* ROCUPESPOCUP 2         */
                new Ref(pRTOCANDORING),         /* RTOCANDORING 3         */
                new Ref(pRESTACIONADO),         /* RESTACIONADO 4         */
                new Ref(pRCOMSIGAME),           /* RCOMSIGAME 5           */
                new Ref(pRCOMDESVIO),           /* RCOMDESVIO 6           */
                new Ref(pRAUSENTE),             /* RAUSENTE 7             */
                new Ref(pRESPERA),              /* RESPERA 8              */
                new Ref(pRINVALIDO),            /* RINVALIDO 9            */
                new Ref(pRRECHAMADA),           /* RRECHAMADA 10          */
                new Ref(pRTOMOCUPADO),          /* RTOMOCUPADO 11         */
                new Ref(pRCADEADO),             /* RCADEADO 12            */
                new Ref(pRINTERCALADO),         /* RINTERCALADO 13        */
                new Ref(pRINTERCALADOR),        /* RINTERCALADOR 14       */
                new Ref(pRCAPTUROU),            /* RCAPTUROU 15           */
                new Ref(pRFORAGANCHOF),         /* RFORAGANCHOF 16        */
                new Ref(pTRLIVRE),              /* TRLIVRE 17             */
                new Ref(pTRCONVERSANDO),        /* TRCONVERSANDO 18       */
                new Ref(pTRCHAMANDO),           /* TRCHAMANDO 19          */
                new Ref(pTRESPERA),             /* TRESPERA 20            */
                new Ref(pTRESTACIONADO),        /* TRESTACIONADO 21       */
                new Ref(pTRBLOQUEADO),          /* TRBLOQUEADO 22         */
                new Ref(pTRINVALIDO),           /* TRINVALIDO 23          */
                new Ref(pFILAATENDEDOR),        /* FILAATENDEDOR 24       */
                new Ref(pBPPAGING),             /* BPPAGING 25            */
                new Ref(pSERVDIURNO),           /* SERVDIURNO 26          */
                new Ref(pTREXECOPE),            /* TREXECOPE 27           */
                new Ref(pTRSAIDAATENDIDO),      /* TRSAIDAATENDIDO 28     */
                new Ref(pE2PROMATUALIZADA),     /* E2PROMATUALIZADA 29    */
                new Ref(pENVIARING),            /* ENVIARING 30           */
                new Ref(pQUALMENSAGEM),         /* QUALMENSAGEM 31        */
                new Ref(pQUEMBILHETANDO),       /* QUEMBILHETANDO 32      */
                new Ref(pERROBUFBCAST),         /* ERROBUFBCAST 33        */
                new Ref(pIDCESPONTANEO),        /* IDCESPONTANEO 34       */
                new Ref(pPCONFERENCIA),         /* PCONFERENCIA 35        */
                new Ref(pRATCOMPUL),            /* RATCOMPUL (imp) 36     */
                new Ref(pRDESPERTADOR),         /* RDESPERTA (imp) 37     */
                new Ref(pROCUPVAIESP),          /* ROCUPVAIESP (imp) 38   */
                new Ref(pRTRANSBORDO),          /* RTRANSBORDO (imp) 39   */
                new Ref(pRHORADESPERTADOR),     /* RHORADESPERTADOR 40    */
                new Ref(pRMSGAUX),              /* RMSGAUX (imp) 41       */
                new Ref(pTXALARME),             /* TXALARME 42            */
                new Ref(pTRINTERCALADO),        /* TRINTERCALADO 43       */
                new Ref(pTRCONVERSANDO),        /* TRCONFOUVIU 44         */
                new Ref(pRREGISTRADO),          /* REGISTRADO 45          */
                new Ref(pPINVALIDA)             /* PINVALIDA pacote ? 46  */
            };
        }

        /// <summary>
        /// Set through MessageCallback. While it is null, QUALMENSAGEM entries are consumed without
        /// any notification.
        /// </summary>
        MensagemEvent msgCallback;
        public MensagemEvent MessageCallback
        {
            set
            {
                msgCallback = value;
            }
        }

        /// <summary>
        /// info is the received buffer. espontaneo says whether it is a single-command event packet
        /// or a non-spontaneous reply made of length-prefixed blocks.
        /// </summary>
        public void Process(byte[] info, bool espontaneo)
        {
            // Packets that arrive before initialisation finishes are dropped completely, including
            // the monitor refresh at the end.
            if (!Comunicacao.Com32.FimInicializa)
                return;

            try
            {
                // Cursor into info; each handler's return value is added to it.
                int i = 0;
                while (i < info.Length)
                {
                    int size;
                    RefreshComando rc;
                    if (espontaneo)
                    {
                        // A spontaneous packet has one command byte at index 0 and the rest of the
                        // buffer is its body, so size is the last index.
                        rc = (RefreshComando)info[i++];
                        size = info.Length - 1;
	                    // The raw packet is also handed to LigList, once per pass of this loop.
	                    LigList.ProcessData(info);
                    }
                    else
                    {
                        // Each non-spontaneous block starts with a two-byte length read with
                        // cPorta, followed by the command byte; size becomes the index of the
                        // block's last byte. Example: a length of 5 at i = 0 gives size 6, the
                        // command at index 2, and entries from index 3 to 6.
                        size = Norrezo.PABX.Protocol.cPorta(info[i], info[i + 1]) + i + 1;
                        rc = (RefreshComando)info[i + 2];
                        i += 3;
                    }

                    // A block whose entries would start past its last byte has no entries, and
                    // parsing of the whole packet stops there. For E2PROMATUALIZADA, AskForE2prom
                    // is still called first.
                    if (i > size)
                    {
                        if (rc == RefreshComando.E2PROMATUALIZADA)
                        {
                            MesaMP.Mesa.AskForE2prom();
                            break;
                        }
                        break;
                    }

                    // Runs every entry of the block with the same command until the cursor passes
                    // the block's last byte or the buffer's end. The outer loop then starts the
                    // next block at that cursor.
                    do
                    {
                        int porta = 0;
                        // With only one byte left there is no two-byte port. One-byte entries such
                        // as SERVDIURNO, TREXECOPE or TXALARME ignore porta, which is 0 when they
                        // sit on the block's last byte.
                        if ((size - i) > 0)
                        {
                            porta = Norrezo.PABX.Protocol.cPorta(info[i], info[i + 1]);
                        }

                        RefreshStruct rs = new RefreshStruct(porta, espontaneo, info, i, size);
                        // A command byte past the end of the table jumps to the end of the packet
                        // instead of indexing past it.
                        if ((int)rc < pFunc.Length)
                        {
                            i += pFunc[(int)rc](rs);
                        }
                        else
                        {
                            i = size + 1;
                        }
                    }
                    while ((i < info.Length) && i <= size);
                }
            }
            catch { }

            // Any exception while parsing, such as an index past the end of a short buffer, leaves
            // the rest of the packet unparsed without notice, and this refresh still runs. After a
            // non-spontaneous packet, the extension-list monitors rebuild their lists through
            // Invoke on each form's thread.
            if (!espontaneo)
            {
                foreach (Form f in Norrezo.MesaMP.MesaMP.Mesa.OpenWindows)
                {
                    if (f is MonitorKs || f is MonitorRPG)
                    {
                        f.Invoke(new MethodInvoker(((MonitorRamBase)f).RefreshList));
                    }
                }
            }
        }

        /// <summary>
        /// The state is stored before the redraw so the monitors draw the new value.
        /// </summary>
        private void AtualizaRamais(EstadosDraw Estado, int index)
        {
            MesaStatus.Status.Ramais[index].Estado = Estado;
            RefreshRam(index);
        }

        /// <summary>
        /// Trunk counterpart of AtualizaRamais; index is a trunk index, not a PABX address.
        /// </summary>
        private void AtualizaTroncos(EstadosDraw Estado, int index)
        {
            MesaStatus.Status.Troncos[index].Estado = Estado;
            RefreshTrn(index);
        }

        /// <summary>
        /// Redraws extension cell index in every open extension monitor.
        /// </summary>
        private static void RefreshRam(int index)
        {
            foreach (Form f in Norrezo.MesaMP.MesaMP.Mesa.OpenWindows)
            {
                if (f is MonitorRamBase)
                {
                    ((Monitoracao.Monitor)f).SingleDraw(index);
                }
            }
        }

        /// <summary>
        /// Trunk counterpart of RefreshRam, using the trunk index.
        /// </summary>
        private static void RefreshTrn(int index)
        {
            foreach (Form f in Norrezo.MesaMP.MesaMP.Mesa.OpenWindows)
            {
                if (f is MonitorTrBase)
                {
                    ((Monitoracao.Monitor)f).SingleDraw(index);
                }
            }
        }

        /// <summary>
        /// Redraws index in the SIP-integrated and OpRegistrar monitors; callers pass the index
        /// relative to the table it belongs to.
        /// </summary>
        private static void RefreshSipInt(int index)
        {
            foreach (Form f in Norrezo.MesaMP.MesaMP.Mesa.OpenWindows)
            {
                if (f is MonitorSipBase || f is MonitorORBase)
                {
                    ((Monitoracao.Monitor)f).SingleDraw(index);
                }
            }
        }

        /// <summary>
        /// Works out an extension's drawn state from its flags and redraws it. The flag handlers
        /// call it after changing a single flag.
        /// </summary>
        public static void ParserLivre(int index)
        {
            // The attendant and hold markers are cleared even when the early return below skips
            // the state change and redraw.
            MesaStatus.Status.Ramais[index].Atendedor = false;
            MesaStatus.Status.Ramais[index].ComEspera = false;
            // An extension in a busy-with-hold state keeps that state; a flag change is stored but
            // not drawn here.
            if (MesaStatus.Status.Ramais[index].Estado == EstadosDraw.OcupadoEsperaLivre ||
                MesaStatus.Status.Ramais[index].Estado == EstadosDraw.OcupadoEsperaOcupada)
            {
                return;
            }
            // For the console's own extension, AtualizaGancho(false) is applied, as in
            // RTOCANDORING; the busy handlers pass true.
            if (index == Comunicacao.Com32.QuemSouEu)
            {
                Norrezo.MesaMP.MesaMP.Mesa.AtualizaGancho(false);
            }
            // Flags are checked in the order Ausente, Rechamada, Cadeado, Estacionado, Sigame,
            // Desvio, and the first one set wins. Example: an extension with both Ausente and
            // Desvio set is drawn Ausente; only with none set is it drawn Livre.
            if (MesaStatus.Status.Ramais[index].Ausente)
            {
                MesaStatus.Status.Ramais[index].Estado = EstadosDraw.Ausente;
            }
            else if (MesaStatus.Status.Ramais[index].Rechamada)
            {
                MesaStatus.Status.Ramais[index].Estado = EstadosDraw.Rechamada;
            }
            else if (MesaStatus.Status.Ramais[index].Cadeado)
            {
                MesaStatus.Status.Ramais[index].Estado = EstadosDraw.Cadeado;
            }
            else if (MesaStatus.Status.Ramais[index].Estacionado)
            {
                MesaStatus.Status.Ramais[index].Estado = EstadosDraw.Estacionado;
            }
            else if (MesaStatus.Status.Ramais[index].Sigame)
            {
                MesaStatus.Status.Ramais[index].Estado = EstadosDraw.ComSigame;
            }
            else if (MesaStatus.Status.Ramais[index].Desvio)
            {
                MesaStatus.Status.Ramais[index].Estado = EstadosDraw.ComDesvio;
            }
            else
            {
                MesaStatus.Status.Ramais[index].Estado = EstadosDraw.Livre;
            }
            RefreshRam(index);
        }

        /// <summary>
        /// Trunk index that last rang the console's own extension, or -1. It is set in
        /// pRTOCANDORING and cleared when that trunk or the own extension goes free.
        /// </summary>
        int Tr = -1;

        /// <summary>
        /// Setting Livre first means ParserLivre's hold-state early return cannot apply here, so
        /// the flags alone decide the drawn state. The entry is a two-byte port.
        /// </summary>
        private int pRLIVRE(RefreshStruct s)   /* RLIVRE 0 */
        {
            MesaStatus.Status.Ramais[s.porta].Estado = EstadosDraw.Livre;
            ParserLivre(s.porta);
            // When the console's own extension goes free, every extension and trunk loses its
            // attendant marker and the ringing trunk is forgotten.
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                Tr = -1;
                MesaStatus.Status.Ramais.ResetAllAtendedor();
                MesaStatus.Status.Troncos.ResetAllAtendedor();
            }
            return 2;
        }

        /// <summary>
        /// Busy with a free hold slot; the entry is the port only.
        /// </summary>
        private int pROCUPESPLIVRE(RefreshStruct s)   /* ROCUPESPLIVRE 1 */
        {
            MesaStatus.Status.Ramais[s.porta].ComEspera = false;
            AtualizaRamais(EstadosDraw.OcupadoEsperaLivre, s.porta);
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                Norrezo.MesaMP.MesaMP.Mesa.AtualizaGancho(true);
            }
            return 2;
        }

        /// <summary>
        /// The entry is the port plus a two-byte address of the party on hold, so 4 bytes are
        /// consumed in both branches.
        /// </summary>
        private int pROCUPESPOCUP(RefreshStruct s)   /* ROCUPESPOCUP 2 */
        {
            int a = Norrezo.PABX.Protocol.cPorta(s.Info[s.offset + 2], s.Info[s.offset + 3]);

            // An invalid held party means nothing is on hold, so the entry is handled as
            // ROCUPESPLIVRE and that call's return value is discarded.
            if (a == Protocol.INVALIDO)
            {
	            pROCUPESPLIVRE(s);
            }
            else
            {
                MesaStatus.Status.Ramais[s.porta].ComEspera = true;
                // If the console itself is the party on hold, the extension is no longer marked as
                // served by it.
                if (a == Comunicacao.Com32.QuemSouEu)
                {
                    MesaStatus.Status.Ramais[s.porta].Atendedor = false;
                }
                AtualizaRamais(EstadosDraw.OcupadoEsperaOcupada, s.porta);
                if (s.porta == Comunicacao.Com32.QuemSouEu)
                {
                    Norrezo.MesaMP.MesaMP.Mesa.AtualizaGancho(true);
                }
            }
            return 4;
        }

        /// <summary>
        /// The entry is the ringing extension plus the two-byte caller address. A ring notice is
        /// built and shown through ShowRing only for the own extension and only when HabAvisoRing
        /// is on.
        /// </summary>
        private int pRTOCANDORING(RefreshStruct s)   /* RTOCANDORING 3 */
        {
            AtualizaRamais(EstadosDraw.TocandoRing, s.porta);
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                Norrezo.MesaMP.MesaMP.Mesa.AtualizaGancho(false);
                Tr = -1;
                if (Configuracao.Avancadas.HabAvisoRing)
                {
                    Image image = null;
                    StringBuilder sb = new StringBuilder();
                    sb.Append(Resource.RSendoChamado);

                    int p = Norrezo.PABX.Protocol.cPorta(s.Info[s.offset + 2], s.Info[s.offset + 3]);

                    // Addresses at or above NRamaisTotal are not extensions: three special values
                    // choose fixed texts, and any other value is a trunk.
                    if (p >= Vals.NRamaisTotal)
                    {
                        // 0xFFFF appends rcDespertador after the leading text, while 0xFFFD and
                        // CONFERENCIA replace the leading text entirely.
                        if (p == 0xFFFF)
                        {
                            sb.Append(Resource.rcDespertador);
                        }
                        else if (p == 0xFFFD)
                        {
                            sb = new StringBuilder();
                            sb.Append(Resource.RSendoChamRech);
                        }
                        else if (p == (int)Protocol.Enderecos.CONFERENCIA)
                        {
                            sb = new StringBuilder();
                            sb.Append(Resource.RSendoChamConfer);

                        }
                        else
                        {
                            // Trunk addresses follow the extensions, so the trunk index is the
                            // offset past NRamaisTotal, shown 1-based. Example: p = NRamaisTotal +
                            // 4 gives Tr = 4, and the text ends in 5.
                            Tr = p - Vals.NRamaisTotal;
                            sb.Append(Resource.rcTronco);
                            sb.Append(' ');
                            sb.Append((Tr + 1).ToString());
                            // Caller ID that pIDCESPONTANEO stored for this trunk is shown in
                            // parentheses. A name from the external agenda is added when lookup is
                            // enabled and a name is found.
                            if (MesaStatus.Status.SBina.ContainsKey(Tr))
                            {
                                string t = MesaStatus.Status.SBina[Tr].ToString().Trim();
                                sb.Append(" (");
                                sb.Append(t);
                                if (Configuracao.Avancadas.BuscaAgenda)
                                {
                                    string nm = AgendaExterna.Agenda.Locate(t);
                                    if (nm != null)
                                    {
                                        sb.Append(" - ");
                                        sb.Append(nm);
                                    }
                                }
                                sb.Append(')');
                            }
                        }
                    }
                    else
                    {
                        // An internal caller is shown by its NumFlex number, with the internal
                        // agenda's name and, when a blob is stored, its image.
                        string n = Eeprom.InterfacePabx.Eeprom.NumFlex.GetNum(p);
                        sb.Append(Resource.rcRamal);
                        sb.Append(' ');
                        sb.Append(n);
                        if (Configuracao.Avancadas.BuscaAgenda)
                        {
                            AgendaInterna.Info ai = AgendaInterna.Agenda.Locate(n);
                            if (ai.nome != null)
                            {
                                sb.Append(" (");
                                sb.Append(ai.nome);
                                sb.Append(')');
                                if (ai.blob != null)
                                {
                                    image = ai.Image;
                                }
                            }
                        }
                    }

                    MesaMP.Mesa.ShowRing(sb.ToString(), image);
                }
            }
            // Both addresses are consumed even when no notice is shown.
            return 4;
        }

        /// <summary>
        /// The flag handlers share one layout. A spontaneous entry carries the port plus a state
        /// byte (0 clears the flag, anything else sets it) and uses 3 bytes. A non-spontaneous
        /// entry carries only the port, always sets the flag, and uses 2 bytes.
        /// </summary>
        private int pRESTACIONADO(RefreshStruct s)   /* RESTACIONADO 4 */
        {
            if (s.espontanea && s.Info[s.offset + 2] == 0)
            {
                MesaStatus.Status.Ramais[s.porta].Estacionado = false;
            }
            else
            {
                MesaStatus.Status.Ramais[s.porta].Estacionado = true;
            }
            ParserLivre(s.porta);
            // Redraws the state ParserLivre worked out from all the flags: Estacionado only while
            // parked and no higher flag or busy-with-hold state applies.
            AtualizaRamais(MesaStatus.Status.Ramais[s.porta].Estado, s.porta);
            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// Same flag layout as pRESTACIONADO, for Sigame.
        /// </summary>
        private int pRCOMSIGAME(RefreshStruct s)   /* RCOMSIGAME 5 */
        {
            if (s.espontanea && s.Info[s.offset + 2] == 0)
            {
                MesaStatus.Status.Ramais[s.porta].Sigame = false;
            }
            else
            {
                MesaStatus.Status.Ramais[s.porta].Sigame = true;
            }
            ParserLivre(s.porta);
            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// Same flag layout, for Desvio.
        /// </summary>
        private int pRCOMDESVIO(RefreshStruct s)   /* RCOMDESVIO 6 */
        {
            if (s.espontanea && s.Info[s.offset + 2] == 0)
            {
                MesaStatus.Status.Ramais[s.porta].Desvio = false;
            }
            else
            {
                MesaStatus.Status.Ramais[s.porta].Desvio = true;
            }
            ParserLivre(s.porta);
            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// Same flag layout, for Ausente. For the console's own extension the flag is also copied
        /// into the interface settings.
        /// </summary>
        private int pRAUSENTE(RefreshStruct s)   /* RAUSENTE 7 */
        {
            if (s.espontanea && s.Info[s.offset + 2] == 0)
            {
                MesaStatus.Status.Ramais[s.porta].Ausente = false;
                if (s.porta == Comunicacao.Com32.QuemSouEu)
                {
                    Eeprom.InterfacePabx.Interface.Ausente = false;
                }
            }
            else
            {
                MesaStatus.Status.Ramais[s.porta].Ausente = true;
                if (s.porta == Comunicacao.Com32.QuemSouEu)
                {
                    Eeprom.InterfacePabx.Interface.Ausente = true;
                }
            }
            ParserLivre(s.porta);
            return s.espontanea ? 3 : 2;
        }

        private int pRESPERA(RefreshStruct s)   /* RESPERA 8 */
        {
            AtualizaRamais(EstadosDraw.Espera, s.porta);
            return 2;
        }

        /// <summary>
        /// Marks a whole board of ModularidadePlacaRamal consecutive ports, starting at porta, as
        /// None. Example: with a modularity of 8 and porta 16, ports 16 to 23 are cleared, except
        /// any at or past NRamais and any whose number is in the proxy list.
        /// </summary>
        private int pRINVALIDO(RefreshStruct s)   /* RINVALIDO 9 */
        {
            for(int i=Vals.ModularidadePlacaRamal,j=0; j<i; j++)
            {
                int finalPort = s.porta+j;
                if(finalPort < Vals.NRamais)
                {
                    string figp = Eeprom.InterfacePabx.Eeprom.NumFlex.GetNum(finalPort);
                    if(!Eeprom.InterfacePabx.Eeprom.Proxy.ProxyList.Contains(figp))
                    {
                        MesaStatus.Status.Ramais[finalPort].Estado = EstadosDraw.None;
                        RefreshRam(finalPort);
                    }
                }
            }
            return 2;
        }

        /// <summary>
        /// Unlike the other flag handlers, the state byte is read and 3 bytes are consumed for both
        /// packet kinds.
        /// </summary>
        private int pRRECHAMADA(RefreshStruct s)   /* RRECHAMADA 10*/
        {
            if (s.Info[s.offset + 2] == 0)
            {
                MesaStatus.Status.Ramais[s.porta].Rechamada = false;
            }
            else
            {
                MesaStatus.Status.Ramais[s.porta].Rechamada = true;
            }
            ParserLivre(s.porta);
            return 3;
        }

        /// <summary>
        /// For the own extension, AtualizaGancho(true) is applied as in the other busy states.
        /// </summary>
        private int pRTOMOCUPADO(RefreshStruct s)   /* RTOMOCUPADO */
        {
            AtualizaRamais(EstadosDraw.TomOcupado, s.porta);
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                Norrezo.MesaMP.MesaMP.Mesa.AtualizaGancho(true);
            }
            return 2;
        }

        /// <summary>
        /// Same flag layout, for Cadeado.
        /// </summary>
        private int pRCADEADO(RefreshStruct s)   /* RCADEADO 12*/
        {
            if (s.espontanea && s.Info[s.offset + 2] == 0)
            {
                MesaStatus.Status.Ramais[s.porta].Cadeado = false;
            }
            else
            {
                MesaStatus.Status.Ramais[s.porta].Cadeado = true;
            }
            ParserLivre(s.porta);
            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// RINTERCALADO and RINTERCALADOR both draw the Intercalado state and each consume 3 bytes.
        /// </summary>
        private int pRINTERCALADO(RefreshStruct s)  /* RINTERCALADO 13 */
        {
            AtualizaRamais(EstadosDraw.Intercalado, s.porta);
            return 3;
        }


        private int pRINTERCALADOR(RefreshStruct s)   /* RINTERCALADOR 14 */
        {
            AtualizaRamais(EstadosDraw.Intercalado, s.porta);
            return 3;
        }

        /// <summary>
        /// Only skips a 4-byte entry; its content is not used.
        /// </summary>
        private int pRCAPTUROU(RefreshStruct s)   /* RCAPTUROU 15 */
        {
            return 4;
        }

        /// <summary>
        /// Only skips the entry: 3 bytes when spontaneous, 2 otherwise, as in the flag-handler
        /// layout.
        /// </summary>
        private int pRFORAGANCHOF(RefreshStruct s)   /* RFORAGANCHOF 16 */
        {
            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// Trunk handlers index Troncos with porta directly, so their port is a trunk index rather
        /// than an address past NRamaisTotal.
        /// </summary>
        private int pTRLIVRE(RefreshStruct s)   /* TRLIVRE 17 */
        {
            // Private-line trunks get their own free-state picture.
            if (Eeprom.InterfacePabx.Eeprom.TroncoDigital.ChkTroncoLinhaPrivativa(s.porta))
            {
                AtualizaTroncos(EstadosDraw.trLivreLP, s.porta);
            }
            else
            {
                AtualizaTroncos(EstadosDraw.trLivre, s.porta);
            }
            MesaStatus.Status.Troncos[s.porta].Atendedor = false;
            if (s.porta == Tr)
            {
                Tr = -1;
            }
            // A freed trunk loses its stored caller ID, so a later ring on it finds no old entry.
            if (MesaStatus.Status.SBina.ContainsKey(s.porta))
            {
                MesaStatus.Status.SBina.Remove(s.porta);
            }
            return 2;
        }

        /// <summary>
        /// The entry is the trunk plus a two-byte address of the party it is connected to; 4 bytes
        /// are consumed.
        /// </summary>
        private int pTRCONVERSANDO(RefreshStruct s)   /* TRCONVERSANDO 18 */
        {
            int com = Norrezo.PABX.Protocol.cPorta(s.Info[s.offset + 2], s.Info[s.offset + 3]);
            if (com == (int)Protocol.Enderecos.CONFERENCIA)
            {
                AtualizaTroncos(EstadosDraw.Conferencia, s.porta);
            }
            else
            {
                // When the own extension is an attendant and is the party, the trunk is marked
                // Atendedor before the redraw below, so it is drawn with that marker.
                if (com == Comunicacao.Com32.QuemSouEu && Eeprom.InterfacePabx.ehAtendedor(Comunicacao.Com32.QuemSouEu))
                {
                    MesaStatus.Status.Troncos[s.porta].Atendedor = true;
                }
                else
                {
                    // For a trunk-to-trunk connection, the other trunk at address NRamaisTotal + n
                    // is also drawn talking if n is below NTroncosTotal. Example: com =
                    // NRamaisTotal + 2 redraws trunk 2.
                    if (com >= Vals.NRamaisTotal)
                    {
                        int tr = com - Vals.NRamaisTotal;
                        if (tr < Vals.NTroncosTotal)
                        {
                            AtualizaTroncos(EstadosDraw.trConversando, tr);
                        }
                    }
                }
                AtualizaTroncos(EstadosDraw.trConversando, s.porta);
            }
            return 4;
        }

        private int pTRCHAMANDO(RefreshStruct s)   /* TRCHAMANDO 19 */
        {
            AtualizaTroncos(EstadosDraw.trChamado, s.porta);
            return 2;
        }

        private int pTRESPERA(RefreshStruct s)   /* TRESPERA 20 */
        {
            AtualizaTroncos(EstadosDraw.trEspera, s.porta);
            return 2;
        }

        private int pTRESTACIONADO(RefreshStruct s)   /* TRESTACIONADO 21 */
        {
            AtualizaTroncos(EstadosDraw.trEstacionado, s.porta);
            return 2;
        }

        /// <summary>
        /// A trunk whose EEPROM Estado is 0 is drawn as None rather than as blocked.
        /// </summary>
        private int pTRBLOQUEADO(RefreshStruct s)   /* TRBLOQUEADO 22 */
        {
            if (Eeprom.InterfacePabx.Eeprom.Troncos[s.porta].Estado == 0)
            {
                AtualizaTroncos(EstadosDraw.None, s.porta);
            }
            else
            {
                AtualizaTroncos(EstadosDraw.trBloqueado, s.porta);
            }
            return 2;
        }

        /// <summary>
        /// One 2-byte entry marks two trunks as None: porta and the one after it.
        /// </summary>
        private int pTRINVALIDO(RefreshStruct s)   /* TRINVALIDO 23 */
        {
            MesaStatus.Status.Troncos[s.porta].Estado = EstadosDraw.None;
            MesaStatus.Status.Troncos[s.porta + 1].Estado = EstadosDraw.None;
            RefreshTrn(s.porta);
            RefreshTrn(s.porta + 1);
            return 2;
        }

        /// <summary>
        /// Consumes the rest of the block. It first updates the own attendant queue through
        /// TrataFilaAtendedor, then the queue of the trunk group whose attendant matches.
        /// </summary>
        private int pFILAATENDEDOR(RefreshStruct s)   /* FILAATENDEDOR 24 */
        {
            TrataFilaAtendedor(s.Info, s.offset, s.tamanho);

            // Finds the first trunk group whose day or night attendant, chosen by the current
            // ServicoNoturno, is the extension at the start of the entry. The queue is copied into
            // FilaTotal for that group only.
            for (int i = 0; i < Vals.NFeixes; i++)
            {
                int f;
                if (!MesaStatus.Status.ServicoNoturno)
                {
                    f = Eeprom.InterfacePabx.Eeprom.NumFlex.GetIndex(Eeprom.InterfacePabx.Eeprom.Feixes[i].RamDiurno);
                }
                else
                {
                    f = Eeprom.InterfacePabx.Eeprom.NumFlex.GetIndex(Eeprom.InterfacePabx.Eeprom.Feixes[i].RamNoturno);
                }

                int q = Norrezo.PABX.Protocol.cPorta(s.Info[s.offset], s.Info[s.offset + 1]);

                if (f == q)
                {
                    MesaStatus.Status.FilaTotal[i].Quem = q;
                    MesaStatus.Status.FilaTotal[i].Falando = Norrezo.PABX.Protocol.cPorta(s.Info[s.offset + 2], s.Info[s.offset + 3]);
                    MesaStatus.Status.FilaTotal[i].Esp1 = Norrezo.PABX.Protocol.cPorta(s.Info[s.offset + 4], s.Info[s.offset + 5]);
                    MesaStatus.Status.FilaTotal[i].Esp2 = Norrezo.PABX.Protocol.cPorta(s.Info[s.offset + 6], s.Info[s.offset + 7]);
                    // Queue ports follow the first eight bytes in pairs, and slots past the
                    // block's end are filled with INVALIDO. A pair is read only when its first
                    // byte is before tamanho, so both bytes lie inside the block.
                    int u = s.offset + 8;
                    for (int j = 0; j < 20; j++)
                    {
                        if (u >= s.tamanho)
                        {
                            MesaStatus.Status.FilaTotal[i].Fila[j] = Protocol.INVALIDO;
                        }
                        else
                        {
                            MesaStatus.Status.FilaTotal[i].Fila[j] = Norrezo.PABX.Protocol.cPorta(s.Info[u], s.Info[u + 1]);
                            u += 2;
                        }
                    }
                    break;
                }
            }

            // Consumes everything up to the block's last byte. Example: offset 3 and tamanho 20
            // give 18, which moves the cursor to 21 = size + 1 and ends the block.
            return (s.tamanho - s.offset) + 1;
        }

        /// <summary>
        /// One-byte entry, skipped.
        /// </summary>
        private int pBPPAGING(RefreshStruct s)   /* BPPAGING 25 */
        {
            return 1;
        }

        /// <summary>
        /// One-byte service-mode entry. Values 0 and 2 set ServicoNoturno, 1 and 3 clear it, and 2
        /// and 3 set ServicoAutomatico; any other value counts as neither night nor automatic.
        /// </summary>
        private int pSERVDIURNO(RefreshStruct s)   /* SERVDIURNO 26 */
        {
            MesaStatus.Status.ServicoAutomatico =
                (s.Info[s.offset] == 2) || (s.Info[s.offset] == 3);
            if ((s.Info[s.offset] == 0) || (s.Info[s.offset] == 2))
            {
                MesaStatus.Status.ServicoNoturno = true;
                MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.showServicoNot);
            }
            else
            {
                MesaStatus.Status.ServicoNoturno = false;
                MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.showServicoDiu);
            }
            MesaMP.Mesa.UpdateServico(true);

            // If the Facilidades window is open, it reloads its values on its own thread.
            if (Facilidades.Instance != null)
            {
                Facilidades.Instance.Invoke((MethodInvoker)delegate
                {
                    Facilidades.Instance.AcertaValues();
                });
            }

            return 1;
        }

        /// <summary>
        /// One-byte entry: zero clears TroncoExecutivo and hides its image, and any other value
        /// sets it and shows the image.
        /// </summary>
        private int pTREXECOPE(RefreshStruct s)   /* TREXECOPE 27 */
        {
            if (s.Info[s.offset] == 0)
            {
                MesaStatus.Status.TroncoExecutivo = false;
                MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.hideTrExec);
            }
            else
            {
                MesaStatus.Status.TroncoExecutivo = true;
                MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.showTrExec);
            }
            return 1;
        }

        private int pTRSAIDAATENDIDO(RefreshStruct s)   /* TRSAIDAATENDIDO 28 */
        {
            return 2;
        }

        /// <summary>
        /// Hands over to MesaMP.Mesa.AskForE2prom.
        /// </summary>
        private int pE2PROMATUALIZADA(RefreshStruct s)   /* E2PROMATUALIZADA 29 */
        {
            MesaMP.Mesa.AskForE2prom();
            return 0;
        }

        /// <summary>
        /// Skips a 3-byte entry.
        /// </summary>
        private int pENVIARING(RefreshStruct s)   /* ENVIARING 30 */
        {
            return 3;
        }

        /// <summary>
        /// The entry is the port plus one byte cast to MensagemPabx. Only entries for the console's
        /// own extension reach the callback, which runs on its own thread through ThreadWrapper.
        /// </summary>
        private int pQUALMENSAGEM(RefreshStruct s)
        {
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                if (msgCallback != null)
                {
                    new ThreadWrapper(msgCallback, (MensagemPabx)s.Info[s.offset + 2]).Run();
                }
            }
            return 3;
        }

        /// <summary>
        /// Skips a port-only entry.
        /// </summary>
        private int pQUEMBILHETANDO(RefreshStruct s)
        {
            return 2;
        }

        /// <summary>
        /// One-byte entry, skipped.
        /// </summary>
        private int pERROBUFBCAST(RefreshStruct s)
        {
            return 1;
        }

        /// <summary>
        /// The entry is a two-byte trunk, a type byte, a length byte, then that many characters, so
        /// 4 + length bytes are consumed. Example: a length of 8 consumes 12 bytes.
        /// </summary>
        private int pIDCESPONTANEO(RefreshStruct s)
        {
            byte idType = s.Info[s.offset + 2];
            byte idLen = s.Info[s.offset + 3];
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < idLen; i++)
            {
                // Each byte becomes one char directly, with no text decoding.
                sb.Append((char)s.Info[s.offset + 4 + i]);
            }
            // Replaces any earlier caller ID for this trunk; pTRLIVRE removes it and pRTOCANDORING
            // reads it.
            MesaStatus.Status.SBina[s.porta] = new IdcString(sb.ToString(), idType);
            return idLen + 4;
        }

        /// <summary>
        /// Here the port is an address: extensions below NRamaisTotal, then NTroncosTotal trunk
        /// addresses. Any other value, including INVALIDO, is ignored, and 3 bytes are consumed.
        /// </summary>
        private int pPCONFERENCIA(RefreshStruct s)
        {
            if (s.porta >= 0 && s.porta < Vals.NRamaisTotal)
            {
                AtualizaRamais(EstadosDraw.Conferencia, s.porta);
            }
            else if (s.porta >= Vals.NRamaisTotal && s.porta < Vals.NRamaisTotal + Vals.NTroncosTotal && s.porta != Protocol.INVALIDO)
            {
                AtualizaTroncos(EstadosDraw.Conferencia, s.porta - Vals.NRamaisTotal);
            }
            return 3;
        }

        /// <summary>
        /// Keeps only the own extension's flag, in the interface settings; the layout is the same
        /// as the flag handlers.
        /// </summary>
        private int pRATCOMPUL(RefreshStruct s) /* RATCOMPUL = 36 */
        {
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                if (s.espontanea && s.Info[s.offset + 2] == 0)
                {
                    Eeprom.InterfacePabx.Interface.AtendimentoCompulsorio = false;
                }
                else
                {
                    Eeprom.InterfacePabx.Interface.AtendimentoCompulsorio = true;
                }
            }
            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// Stores the raw state byte for the own extension; 3 bytes are consumed.
        /// </summary>
        private int pRDESPERTADOR(RefreshStruct s)	/* RDESPERTADOR = 37*/
        {
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                Eeprom.InterfacePabx.Interface.Despertador = s.Info[s.offset + 2];                
            }
            return 3;
        }

        private int pROCUPVAIESP(RefreshStruct s) /* ROCUPVAIESP = 38 */
        {
            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// Stores the raw state byte for the own extension; 3 bytes are consumed.
        /// </summary>
        private int pRTRANSBORDO(RefreshStruct s) /* RTRANSBORDO = 39 */
        {
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                Eeprom.InterfacePabx.Interface.Transbordo = s.Info[s.offset + 2];
            }
            return 3;
        }

        /// <summary>
        /// Reads an hour byte and a minute byte for the own extension; 4 bytes are consumed.
        /// </summary>
        private int pRHORADESPERTADOR(RefreshStruct s) /* RHORADESPERTADOR = 40 */
        {
            if (s.porta == Comunicacao.Com32.QuemSouEu)
            {
                Eeprom.InterfacePabx.Interface.HoraDespertador = s.Info[s.offset + 2];
                Eeprom.InterfacePabx.Interface.MinDespertador = s.Info[s.offset + 3];
            }
            return 4;
        }

        /// <summary>
        /// Only skips the entry, using the flag-handler lengths.
        /// </summary>
        private int pRMSGAUX(RefreshStruct s) /* RMSGAUX = 41 */
        {
            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// The entry's length depends on its status byte, so TrataAlarme returns it.
        /// </summary>
        private int pTXALARME(RefreshStruct s) /* TXALARME = 42 */
        {
            return TrataAlarme(s.Info, s.offset);
        }

        /// <summary>
        /// Skips 3 bytes.
        /// </summary>
        private int pTRINTERCALADO(RefreshStruct s) /* TRINTERCALADO = 43 */
        {
            return 3;
        }

        /// <summary>
        /// Address ranges are extensions first, then NSipInts SIP-integrated entries, then
        /// NOpRegistrar entries; the state byte works as in the flag handlers. Example: porta =
        /// NRamaisTotal + NSipInts + 1 updates OpRegistrar[1].
        /// </summary>
        private int pRREGISTRADO(RefreshStruct s) /* RREGISTRADO = 45 */
        {
            MesaStatus.RegistroStatus Estado = MesaStatus.RegistroStatus.Registrado;
            if (s.espontanea && s.Info[s.offset + 2] == 0)
            {
                Estado = MesaStatus.RegistroStatus.NaoRegistrado;
            }

            if (s.porta < Norrezo.PABX.Vals.NRamaisTotal)
            {
                MesaStatus.Status.Ramais[s.porta].Registrado = Estado;
                RefreshRam(s.porta);
                if (s.porta == Comunicacao.Com32.QuemSouEu)
                {
                    Norrezo.MesaMP.MesaMP.Mesa.UpdateServico(true);
                }
            }
            else
            {
                // Rebasing s.porta changes only this handler's copy of the struct.
                s.porta = s.porta - Vals.NRamaisTotal;
                bool reg = Estado == MesaStatus.RegistroStatus.Registrado;
                if (s.porta < Vals.NSipInts)
                {
                    MesaStatus.Status.SipIntegrado[s.porta].Estado = reg ? EstadosDraw.Registrado : EstadosDraw.NaoRegistrado;
                }
                else
                {
                    s.porta = s.porta - Vals.NSipInts;
                    if (s.porta < Vals.NOpRegistrar)
                    {
                        MesaStatus.Status.OpRegistrar[s.porta].Estado = reg ? EstadosDraw.Registrado : EstadosDraw.NaoRegistrado;
                    }
                }
                // Redraws using the index relative to whichever table was updated.
                RefreshSipInt(s.porta);
            }

            return s.espontanea ? 3 : 2;
        }

        /// <summary>
        /// Single-port counterpart of pRINVALIDO that also accepts trunk addresses.
        /// </summary>
        private int pPINVALIDA(RefreshStruct s) /* PINVALIDA = 46 */
        {
            if (s.porta < Norrezo.PABX.Vals.NRamaisTotal)
            {
                string figp = Eeprom.InterfacePabx.Eeprom.NumFlex.GetNum(s.porta);
                if (!Eeprom.InterfacePabx.Eeprom.Proxy.ProxyList.Contains(figp))
                {
                    MesaStatus.Status.Ramais[s.porta].Estado = EstadosDraw.None;
                    RefreshRam(s.porta);
                }
            }
            else
            {
                if (s.porta >= Vals.NRamaisTotal && s.porta < Vals.NRamaisTotal + Vals.NTroncosTotal && s.porta != Protocol.INVALIDO)
                {
                    int t = s.porta - Vals.NRamaisTotal;
                    MesaStatus.Status.Troncos[t].Estado = EstadosDraw.None;
                    RefreshTrn(t);
                }
            }
            return 2;
        }

        /// <summary>
        /// Status byte bits: bit 0 shows a battery image, and bit 1 chooses half over full; bit 2
        /// shows the BufBil image; bit 4 means two more bytes follow, which are skipped. Example:
        /// 0x13 shows half battery, hides BufBil and consumes 3 bytes.
        /// </summary>
        private int TrataAlarme(byte[] info, int offset)
        {
            int tam = 1;
            byte b = info[offset];

            if ((b & 1) != 0)
            {
                if ((b & 2) != 0)
                {
                    Norrezo.MesaMP.MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.showBatHalf);
                }
                else
                {
                    Norrezo.MesaMP.MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.showBatFull);
                }
            }
            else
            {
                Norrezo.MesaMP.MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.hideBat);
            }

            if ((b & 4) != 0)
            {
                Norrezo.MesaMP.MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.showBufBil);
            }
            else
            {
                Norrezo.MesaMP.MesaMP.Mesa.UpdateImage(MesaMP.MesaImage.hideBufBil);
            }

            if ((b & 16) != 0)
            {
                tam = 3;
            }
            return tam;
        }

        /// <summary>
        /// Updates the console's own attendant queue from an entry that runs from min to max, the
        /// block's last index. Queues for other extensions are ignored here.
        /// </summary>
        public void TrataFilaAtendedor(byte[] Info, int min, int max)
        {
            int q = Norrezo.PABX.Protocol.cPorta(Info[min], Info[min + 1]);
            if (q == Comunicacao.Com32.QuemSouEu)
            {
                int atendendo = Norrezo.PABX.Protocol.cPorta(Info[min + 2], Info[min + 3]);
                // The party being served is marked Atendedor if it is an extension; a CONFERENCIA
                // address instead draws the own extension in conference.
                if (atendendo < Vals.NRamaisTotal)
                {
                    MesaStatus.Status.Ramais[atendendo].Atendedor = true;
                    RefreshRam(atendendo);
                }
                else if (atendendo == (int)Protocol.Enderecos.CONFERENCIA)
                {
                    AtualizaRamais(EstadosDraw.Conferencia, q);
                }

                // The queue starts 8 bytes in. All 20 slots are filled, with INVALIDO for slots
                // past the block's end.
                int fi = min + 8;
                int i;
                for (i = 0; i < 20; i++)
                {
                    if (fi >= max)
                    {
                        MesaStatus.Status.FilaAT[i].Porta = Protocol.INVALIDO;
                    }
                    else
                    {
                        MesaStatus.Status.FilaAT[i].Porta = Norrezo.PABX.Protocol.cPorta(Info[fi], Info[fi + 1]);
                        fi += 2;
                    }
                }

                foreach (Form f in Norrezo.MesaMP.MesaMP.Mesa.OpenWindows)
                {
                    if (f is MonitorFila)
                    {
                        // MonitorFila forms are repainted on their own thread, through Invoke when
                        // called from another thread.
                        if (f.InvokeRequired)
                        {
                            f.Invoke(new MethodInvoker(f.Refresh));
                        }
                        else
                        {
                            f.Refresh();
                        }
                    }
                }
            }
        }
    }
}
