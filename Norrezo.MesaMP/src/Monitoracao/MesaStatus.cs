/*
 * Holds the console's view of the switch: per-extension, per-line, group, trunk-group, queue,
 * integrated-SIP and operator-registrar states, plus the night, automatic and executive flags and
 * an identification map. The containers' constructors derive their starting states from
 * InterfacePabx.Eeprom and InterfacePabx.Interface, so that configuration must be loaded before a
 * MesaStatus is built. Save writes the static Status to refr.xml with XmlSerializer. Load reads it
 * back and clears every attendant flag. When this console is the attendant, it also replays its
 * own queue through Com32's refresh handler, then updates the images, the hook state and every
 * open window.
 */
namespace Norrezo.MesaMP.Monitoracao {
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System.Xml;
    using System.Xml.Schema;
    using System.Threading;
    using Norrezo.MesaMP.Eeprom;
    using System.Windows.Forms;
    using static Norrezo.MesaMP.MesaMP;
    using Norrezo.PABX;

    public class MesaStatus {
        // Variaveis que pertencem a Mesa
        public bool ServicoNoturno, ServicoAutomatico, TroncoExecutivo;

        // Variaveis que pertencem ao Modulo
        public RamaisStatus Ramais;
        public TroncosStatus Troncos;
        public GruposStatus Grupos;
        public FeixesStatus Feixes;
        public SIStatus SipIntegrado;
        public ORStatus OpRegistrar;

        /// <summary>
        /// The one shared instance: Save serializes it and Load replaces it with the deserialized
        /// copy.
        /// </summary>
        [XmlIgnore]
        public static MesaStatus Status = null;

        public SBinaContainer SBina;
        public FilaATStatus FilaAT;
        public FilaTotalStatus FilaTotal;

        /// <summary>
        /// Runs on every construction, including the one XmlSerializer performs inside Load, so the
        /// hook is lowered each time before Load may raise it again.
        /// </summary>
        public MesaStatus() {
            this.Ramais = new RamaisStatus();
            this.Troncos = new TroncosStatus();
            this.FilaAT = new FilaATStatus();
            this.Grupos = new GruposStatus();
            this.Feixes = new FeixesStatus();
            this.FilaTotal = new FilaTotalStatus();
            this.SipIntegrado = new SIStatus();
            this.OpRegistrar = new ORStatus();
            this.SBina = new SBinaContainer();
            this.ServicoNoturno = this.ServicoAutomatico = this.TroncoExecutivo = false;
            Mesa.AtualizaGancho(false);
        }

        public static string FileName {
            // Built from the profile path, so each profile reads and writes its own data/refr.xml.
            get { return Norrezo.MesaMP.Config.Profile.Path + "data/refr.xml"; }
        }

        private static Semaphore s = new Semaphore(0, 1);

        public static void Save() {
            XmlSerializer ser = new XmlSerializer(typeof(MesaStatus));
            System.IO.TextWriter writer = new System.IO.StreamWriter(FileName);
            // Serializes whatever Status holds, overwriting the previous file.
            ser.Serialize(writer, Status);
            writer.Close();
        }

        public static void Load() {
            XmlSerializer deserializer = new XmlSerializer(typeof(MesaStatus));
            using (System.IO.FileStream file = new System.IO.FileStream(FileName, System.IO.FileMode.Open)) {
                Status = deserializer.Deserialize(file) as MesaStatus;
            }

            // Attendant flags read from the file are cleared for every extension and line before
            // anything below uses the status.
            int i;
            for (i = 0; i < Vals.NRamaisTotal; i++) {
                Status.Ramais[i].Atendedor = false;
            }
            for (i = 0; i < Vals.NTroncosTotal; i++) {
                Status.Troncos[i].Atendedor = false;
            }

            // When this console is the attendant, the first trunk group whose queue owner Quem
            // equals QuemSouEu is packed and handed to TrataFilaAtendedor; the break ignores any
            // later match.
            if (InterfacePabx.Interface.SouAtendedor) {
                for (i = 0; i < Vals.NFeixes; i++) {
                    if (Status.FilaTotal[i].Quem == Com32.Comunicacao.Com32.QuemSouEu) {
                        FilaTotalStatus.FilaTotalContainer f = Status.FilaTotal[i];
                        // 48 bytes covers the largest case: 8 bytes for Quem, Falando, Esp1 and
                        // Esp2, plus 2 for each of the 20 queue slots.
                        byte[] buf = new byte[48];
                        int j = 0, k;
                        // Each port goes in as two bytes, cPortaH first, then cPortaL.
                        buf[j++] = Norrezo.PABX.Protocol.cPortaH(f.Quem);
                        buf[j++] = Norrezo.PABX.Protocol.cPortaL(f.Quem);
                        buf[j++] = Norrezo.PABX.Protocol.cPortaH(f.Falando);
                        buf[j++] = Norrezo.PABX.Protocol.cPortaL(f.Falando);
                        buf[j++] = Norrezo.PABX.Protocol.cPortaH(f.Esp1);
                        buf[j++] = Norrezo.PABX.Protocol.cPortaL(f.Esp1);
                        buf[j++] = Norrezo.PABX.Protocol.cPortaH(f.Esp2);
                        buf[j++] = Norrezo.PABX.Protocol.cPortaL(f.Esp2);
                        // Only valid slots are packed, so j ends at 8 plus twice the valid count;
                        // with 3 valid entries TrataFilaAtendedor receives 14 bytes.
                        for (k = 0; k < 20; k++) {
                            if (f.Fila[k] != Protocol.INVALIDO) {
                                buf[j++] = Norrezo.PABX.Protocol.cPortaH(f.Fila[k]);
                                buf[j++] = Norrezo.PABX.Protocol.cPortaL(f.Fila[k]);
                            }
                        }
                        Com32.Comunicacao.Com32.Refresh.TrataFilaAtendedor(buf, 0, j);
                        break;
                    }
                }
            }
            // The night-service image is redrawn in one of its two states, while the
            // executive-line image is only shown here, never cleared.
            Mesa.UpdateImage((Status.ServicoNoturno ? MesaImage.showSN : MesaImage.showSNOff));
            if (Status.TroncoExecutivo) {
                Mesa.UpdateImage(MesaImage.showTrExec);
            }

            // If this console's own extension was saved in either OcupadoEspera state, the hook
            // indicator is raised again after the constructor lowered it.
            EstadosDraw myState = Status.Ramais[Com32.Comunicacao.Com32.QuemSouEu].Estado;
            if (myState == EstadosDraw.OcupadoEsperaLivre || myState == EstadosDraw.OcupadoEsperaOcupada) {
                Mesa.AtualizaGancho(true);
            }
            // A window created on another thread is refreshed through Invoke.
            foreach (Form frm in Mesa.OpenWindows) {
                if (frm.InvokeRequired) {
                    frm.Invoke(new MethodInvoker(frm.Refresh));
                }
                else {
                    frm.Refresh();
                }
            }
        }

        /// <summary>
        /// Indexed by physical extension number; numbers at or past NRamaisTotal throw
        /// ApplicationException.
        /// </summary>
        public class RamaisStatus {
            public RamalContainer[] Ramal;

            public RamalContainer this[int fisico] {
                get {
                    if (fisico >= Vals.NRamaisTotal) {
                        throw new ApplicationException("Acesso inválido em StatusRamais");
                    }
                    return this.Ramal[fisico];
                }
            }

            public RamaisStatus() {
                this.Ramal = new RamalContainer[Vals.NRamaisTotal];
                for (int i = 0; i < Vals.NRamaisTotal; i++) {
                    this.Ramal[i] = new RamalContainer(i);
                }
            }

            /// <summary>
            /// Clears each set attendant flag and, for every cleared extension, has each open
            /// MonitorRamBase window redraw just that extension through Invoke.
            /// </summary>
            public void ResetAllAtendedor() {
                for (int i = 0; i < Vals.NRamaisTotal; i++) {
                    if (Ramal[i].Atendedor) {
                        Ramal[i].Atendedor = false;
                        // The delegate captures i; Invoke is synchronous, so i still holds the
                        // current extension when it runs.
                        foreach (Form f in Mesa.OpenWindows) {
                            if (f is MonitorRamBase) {
                                f.Invoke(new MethodInvoker(delegate() { (f as MonitorRamBase).SingleDraw(i); }));
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// The int constructor takes its starting state from configuration; the parameterless
            /// one, which XmlSerializer needs, only sets None.
            /// </summary>
            public class RamalContainer {
                public EstadosDraw Estado;
                public bool Estacionado, Sigame, Desvio, Ausente, Cadeado, Rechamada, Atendedor, ComEspera;
                public RegistroStatus Registrado;

                public RamalContainer(int fisico) {
                    // An extension whose number has no flex index starts None; otherwise it starts
                    // Livre, and a number in the proxy list starts NaoRegistrado while the others
                    // keep the enum default NaoIP.
                    String num = InterfacePabx.Eeprom.NumFlex.GetNum(fisico);
                    if (InterfacePabx.Eeprom.NumFlex.GetIndex(num) == Protocol.INVALIDO) {
                        this.Estado = EstadosDraw.None;
                    }
                    else {
                        this.Estado = EstadosDraw.Livre;
                        if (InterfacePabx.Eeprom.Proxy.ProxyList.Contains(num)) {
                            this.Registrado = RegistroStatus.NaoRegistrado;
                        }
                    }
                }

                public RamalContainer() {
                    this.Estado = EstadosDraw.None;
                }
            }
        }
        /// <summary>
        /// Same shape as RamaisStatus, indexed by line and bounded by NTroncosTotal.
        /// </summary>
        public class TroncosStatus {
            public TroncoContainer[] Tronco;

            public TroncoContainer this[int tronco] {
                get {
                    if (tronco >= Vals.NTroncosTotal) {
                        throw new ApplicationException("Acesso inválido em StatusTroncos");
                    }
                    return this.Tronco[tronco];
                }
            }

            public TroncosStatus() {
                this.Tronco = new TroncoContainer[Vals.NTroncosTotal];
                for (int i = 0; i < Vals.NTroncosTotal; i++) {
                    this.Tronco[i] = new TroncoContainer(i);
                }
            }

            /// <summary>
            /// Same as the extension version, redrawing each cleared line in every open
            /// MonitorTrBase window.
            /// </summary>
            public void ResetAllAtendedor() {
                for (int i = 0; i < Vals.NTroncosTotal; i++) {
                    if (Tronco[i].Atendedor) {
                        Tronco[i].Atendedor = false;
                        foreach (Form f in Mesa.OpenWindows) {
                            if (f is MonitorTrBase) {
                                f.Invoke(new MethodInvoker(delegate() { (f as MonitorTrBase).SingleDraw(i); }));
                            }
                        }

                    }
                }
            }
            public class TroncoContainer {
                public EstadosDraw Estado;
                public bool Atendedor;

                /// <summary>
                /// Lines at or past the installed total, or whose EEPROM Estado is 0, start None;
                /// other lines start trLivre, or trLivreLP when ChkTroncoLinhaPrivativa reports a
                /// private line.
                /// </summary>
                public TroncoContainer(int t) {
                    int max = InterfacePabx.Eeprom.Placas.GetTroncosTotal();
                    if (t >= max) {
                        this.Estado = EstadosDraw.None;
                    }
                    else if (InterfacePabx.Eeprom.Troncos[t].Estado != 0) {
                        if (InterfacePabx.Eeprom.TroncoDigital.ChkTroncoLinhaPrivativa(t)) {
                            this.Estado = EstadosDraw.trLivreLP;
                        }
                        else {
                            this.Estado = EstadosDraw.trLivre;
                        }
                    }
                    else {
                        this.Estado = EstadosDraw.None;
                    }
                }
                public TroncoContainer() {
                    this.Estado = EstadosDraw.None;
                }
            }
        }
        /// <summary>
        /// Twenty fixed slots, each starting at Protocol.INVALIDO; an index of 20 or more throws.
        /// </summary>
        public class FilaATStatus {
            public FilaContainer[] Fila;

            public FilaContainer this[int f] {
                get {
                    if (f >= 20) {
                        throw new ApplicationException("Acesso Inválido em StatusFilaAt");
                    }
                    return this.Fila[f];
                }
            }

            public FilaATStatus() {
                this.Fila = new FilaContainer[20];
                for (int i = 0; i < 20; i++) {
                    this.Fila[i] = new FilaContainer();
                }
            }
            public class FilaContainer {
                public int Porta;

                public FilaContainer() { this.Porta = Protocol.INVALIDO; }
            }
        }
        public class GruposStatus {
            public GrupoContainer[] Grupo;

            public GrupoContainer this[int grupo] {
                get {
                    if (grupo >= Vals.NGrupos) {
                        throw new ApplicationException("Acesso Inválido em StatusGrupos");
                    }
                    return this.Grupo[grupo];
                }
            }

            public GruposStatus() {
                int i;
                this.Grupo = new GrupoContainer[Vals.NGrupos];
                for (i = 0; i < Vals.NGrupos; i++) {
                    this.Grupo[i] = new GrupoContainer();
                }
                // Marks a group Livre for each queued extension that has both a valid flex index
                // and a valid group; groups with no such extension stay None.
                foreach (String s in InterfacePabx.Interface.RamaisQueue) {
                    if (InterfacePabx.Eeprom.NumFlex.GetIndex(s) != Protocol.INVALIDO) {
                        i = InterfacePabx.Eeprom.Ramais[s].Grupo;
                        if (i != Protocol.INVALIDO) {
                            this.Grupo[i].Estado = EstadosDraw.Livre;
                        }
                    }
                }
            }
            public class GrupoContainer {
                public EstadosDraw Estado;
                public GrupoContainer() { this.Estado = EstadosDraw.None; }
            }
        }
        public class FeixesStatus {
            public FeixeContainer[] Feixe;

            public FeixeContainer this[int f] {
                get {
                    if (f >= Vals.NFeixes) {
                        throw new ApplicationException("Acesso Inválido em StatusFeixes");
                    }
                    return this.Feixe[f];
                }
            }

            public FeixesStatus() {
                this.Feixe = new FeixeContainer[Vals.NFeixes];
                for (int i = 0; i < Vals.NFeixes; i++) {
                    this.Feixe[i] = new FeixeContainer();
                }
                int j;
                for (int i = 0; i < Vals.NTroncosTotal; i++) {
                    j = InterfacePabx.Eeprom.Troncos[i].Feixe;
                    if (InterfacePabx.Eeprom.Troncos[i].Estado == 1 && j != Protocol.INVALIDO) {
                        if (InterfacePabx.Eeprom.TroncoDigital.ChkTroncoLinhaPrivativa(i)) {
                            this.Feixe[j].Estado = EstadosDraw.trLivreLP;
                        }
                        else {
                            this.Feixe[j].Estado = EstadosDraw.trLivre;
                        }
                    }
                }
            }
            public class FeixeContainer {
                public EstadosDraw Estado;
                public FeixeContainer() { this.Estado = EstadosDraw.None; }
            }
        }

        /// <summary>
        /// One queue record per trunk group, which Load scans to find this console's own queue.
        /// </summary>
        public class FilaTotalStatus {
            public FilaTotalContainer[] Fila;

            public FilaTotalContainer this[int f] {
                get {
                    if (f >= Vals.NFeixes) {
                        throw new ApplicationException("Acesso inválido em FilaTotalStatus"); 
                    }
                    return this.Fila[f];
                }
            }

            public FilaTotalStatus() {
                this.Fila = new FilaTotalContainer[Vals.NFeixes];
                for (int i = 0; i < Vals.NFeixes; i++) {
                    this.Fila[i] = new FilaTotalContainer();
                }
            }
            public class FilaTotalContainer {
                public int Quem;
                /// <summary>
                /// Falando is written as element aa, and the XmlElement attribute on Fila writes
                /// its items as repeated Porta elements with no wrapping element.
                /// </summary>
                [XmlElement("aa")]
                public int Falando;
                public int Esp1, Esp2;
                [XmlElement("Porta")]
                public int[] Fila;

                /// <summary>
                /// Every port and all 20 queue slots start as Protocol.INVALIDO, which Load skips
                /// as an empty slot.
                /// </summary>
                public FilaTotalContainer() {
                    this.Quem = this.Falando = this.Esp1 = this.Esp2 = Protocol.INVALIDO;
                    this.Fila = new int[20];
                    for (int i = 0; i < 20; i++) {
                        this.Fila[i] = Protocol.INVALIDO;
                    }
                }
            }
        }

        /// <summary>
        /// Integrated-SIP entries, NSipInts of them, each starting Ausente.
        /// </summary>
        public class SIStatus {
            public SIContainer[] SipInt;

            public SIContainer this[int si] {
                get {
                    if (si >= Vals.NSipInts) {
                        throw new ApplicationException("Acesso Invalido em StatusSipIntegrado");
                    }
                    return this.SipInt[si];
                }
            }

            public SIStatus() {
                this.SipInt = new SIContainer[Vals.NSipInts];
                for (int i = 0; i < Vals.NSipInts; i++) {
                    this.SipInt[i] = new SIContainer();
                }
            }
            public class SIContainer {
                public EstadosDraw Estado;
                public SIContainer() { this.Estado = EstadosDraw.Ausente; }
            }
        }

        /// <summary>
        /// Operator-registrar entries, NOpRegistrar of them, each also starting Ausente.
        /// </summary>
        public class ORStatus {
            public ORContainer[] OpRegistrar;

            public ORContainer this[int or] {
                get {
                    if (or >= Vals.NOpRegistrar) {
                        throw new ApplicationException("Acesso Invalido em StatusOpRegistrar");
                    }
                    return this.OpRegistrar[or];
                }
            }

            public ORStatus() {
                this.OpRegistrar = new ORContainer[Vals.NOpRegistrar];
                for (int i = 0; i < Vals.NOpRegistrar; i++) {
                    this.OpRegistrar[i] = new ORContainer();
                }
            }
            public class ORContainer {
                public EstadosDraw Estado;
                public ORContainer() { this.Estado = EstadosDraw.Ausente; }
            }
        }

        /// <summary>
        /// XmlSerializer cannot serialize a Dictionary directly, so this map from int key to
        /// IdcString serializes itself through IXmlSerializable as a list of nested nodes.
        /// </summary>
        [Serializable]
        public class SBinaContainer : Dictionary<Int32, IdcString>, IXmlSerializable {
            /// <summary>
            /// A generic key/value pair with a parameterless constructor so that XmlSerializer can
            /// rebuild it; nesting two of them holds key, then SipIntegrado and Idc.
            /// </summary>
            [Serializable]
            public class Node<X, Y> {
                public X key;
                public Y val;
                public Node() { }
                public Node(X k, Y v) {
                    key = k;
                    val = v;
                }
            }

            public void WriteXml(XmlWriter writer) {
                XmlSerializer s = new XmlSerializer(typeof(List<Node<int, Node<int, string>>>), new Type[] { typeof(Node<int, Node<int, string>>) });
                List<Node<int, Node<int, string>>> l = new List<Node<int, Node<int, string>>>();
                foreach (int i in this.Keys) {
                    // Each entry becomes Node(key, Node(SipIntegrado, Idc)); key 5 with
                    // SipIntegrado 2 gives key 5, val.key 2, and the Idc text in val.val.
                    l.Add(new Node<int, Node<int, string>>(i, new Node<int, string>(this[i].SipIntegrado, this[i].Idc)));
                }
                s.Serialize(writer, l);
            }

            public XmlSchema GetSchema() {
                // Returning null is the usual answer for IXmlSerializable.GetSchema.
                return null;
            }

            public void ReadXml(XmlReader reader) {
                XmlSerializer s = new XmlSerializer(typeof(List<Node<int, Node<int, string>>>), new Type[] { typeof(Node<int, Node<int, string>>) });
                // Steps off the container's own start element onto the list; ReadEndElement
                // afterwards consumes the container's closing tag.
                reader.Read();
                List<Node<int, Node<int, string>>> l = s.Deserialize(reader) as List<Node<int, Node<int, string>>>;
                reader.ReadEndElement();
                if (l == null) {
                    return;
                }
                foreach (var v in l) {
                    // IdcString takes the text first and the integrated-SIP number second, the
                    // reverse of the node order; Add throws if a key repeats.
                    this.Add(v.key, new IdcString(v.val.val, v.val.key));
                }
            }

        }
        /// <summary>
        /// Registration state of an extension; NaoIP, the first value, is what RamalContainer
        /// leaves for numbers outside the proxy list.
        /// </summary>
        public enum RegistroStatus {
            NaoIP,
            NaoRegistrado,
            Registrado,
            Celular,
        }
    }
}
