/*
 * Reads the PABX configuration file into section objects that answer the console's questions about
 * it. Eeprom first creates every section, then streams the XML once. Each element whose name
 * equals a section's Header is passed to that section's Parse as a subtree, so each section reads
 * only its own part. Sections keep their Eeprom so they can reach one another: TroncoDigital
 * locates trunks through Placas, and AgendaE2p turns extension numbers into ports through NumFlex
 * while parsing. So the numbering element must come before the phonebook element for the
 * individual entries to find their ports.
 */
namespace Norrezo.MesaMP.Eeprom {
    using System.Collections.Generic;
    using System.Xml;
    using Norrezo.PABX;

    /// <summary>
    /// The PABX configuration (the XML file the server sends): each section is read by the element
    /// whose Header is its name.
    /// </summary>
    internal class Eeprom {
        public readonly NumFlex NumFlex;
        public readonly Ramais Ramais;
        public readonly Troncos Troncos;
        public readonly CodConta CodConta;
        public readonly Placas Placas;
        public readonly TroncoDigital TroncoDigital;
        public readonly Feixes Feixes;
        public readonly Proxy Proxy;
        public readonly AgendaE2p Agenda;

        public Eeprom(string file) {
            NumFlex = new NumFlex(this);
            Ramais = new Ramais(this);
            Troncos = new Troncos(this);
            CodConta = new CodConta(this);
            Placas = new Placas(this);
            TroncoDigital = new TroncoDigital(this);
            Feixes = new Feixes(this);
            Proxy = new Proxy(this);
            Agenda = new AgendaE2p(this);
            // Sections are matched in this order, and the first one whose Header equals the
            // element's name takes it.
            E2pElement[] sections = { NumFlex, Ramais, Troncos, CodConta, Placas, TroncoDigital, Feixes, Proxy, Agenda };
            using (XmlReader r = XmlReader.Create(file)) {
                while (r.Read()) {
                    if (r.NodeType != XmlNodeType.Element) continue;
                    foreach (E2pElement e in sections) {
                        if (e.Header == r.Name) {
                            // Disposing the subtree reader leaves the outer reader at the end of
                            // the section. The loop then continues with the next element, and a
                            // section is never read twice.
                            using (XmlReader sub = r.ReadSubtree()) e.Parse(sub);
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Flexible numbering: the number of each extension port. A port without a number gives "",
    /// a number without a port gives 0xFFFF.
    /// </summary>
    internal class NumFlex : E2pElement {
        private readonly Eeprom owner;
        /// <summary>
        /// Maps a port to its number. When a port appears twice, the later element wins.
        /// </summary>
        private readonly Dictionary<int, string> numeros = new Dictionary<int, string>();

        public NumFlex(Eeprom owner) : base("numbering") { this.owner = owner; }

        public string GetNum(int port) {
            string n;
            return numeros.TryGetValue(port, out n) ? n : string.Empty;
        }

        /// <summary>
        /// A linear search over every port that returns the first port holding the number. A number
        /// that no port holds gives Protocol.INVALIDO.
        /// </summary>
        public int GetIndex(string number) {
            foreach (KeyValuePair<int, string> n in numeros)
                if (n.Value == number) return n.Key;
            return Protocol.INVALIDO;
        }

        public IEnumerable<string> Numeros { get { return numeros.Values; } }

        public override void Parse(XmlReader r) {
            while (r.Read()) {
                if (r.NodeType == XmlNodeType.Element && r.Name == "port") {
                    int port = int.Parse(r.GetAttribute("value"));
                    // Ports at or above Vals.NRamaisTotal are skipped. ReadString takes the
                    // element's text as the number.
                    if (port < Vals.NRamaisTotal)
                        numeros[port] = r.ReadString();
                }
            }
        }
    }

    /// <summary>
    /// Extension numbers registered through the SIP proxy.
    /// </summary>
    internal class Proxy : E2pElement {
        private readonly Eeprom owner;
        public readonly List<string> ProxyList = new List<string>();

        public Proxy(Eeprom owner) : base("proxy") { this.owner = owner; }

        /// <summary>
        /// Appends each ext element's text in file order, keeping duplicates.
        /// </summary>
        public override void Parse(XmlReader r) {
            while (r.Read())
                if (r.NodeType == XmlNodeType.Element && r.Name == "ext")
                    ProxyList.Add(r.ReadString());
        }
    }

    /// <summary>
    /// A board element's text must match one of these names exactly, because Placas.Parse reads it
    /// with Enum.Parse.
    /// </summary>
    public enum TipoPlacas { PLSEMPLACA, PLRAMAL, PLTR4, PLE1, PLTRCEL4, PLTRCEL2, PLTRCEL1 }

    /// <summary>
    /// The boards in slot order; trunks are numbered board after board, and the VoIP trunks come
    /// after the trunks of the boards.
    /// </summary>
    internal class Placas : E2pElement {
        private readonly Eeprom owner;
        public readonly List<TipoPlacas> Slots = new List<TipoPlacas>();

        public Placas(Eeprom owner) : base("boards") { this.owner = owner; }

        /// <summary>
        /// Gives the number of trunks a board type carries. Extension boards and empty slots give
        /// 0, so they shift no trunk numbers.
        /// </summary>
        public static int Troncos(TipoPlacas p) {
            switch (p) {
                case TipoPlacas.PLTR4: case TipoPlacas.PLTRCEL4: return 4;
                case TipoPlacas.PLE1: return 30;
                case TipoPlacas.PLTRCEL2: return 2;
                case TipoPlacas.PLTRCEL1: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// For example, two PLTR4 boards and one PLE1 give 4 + 4 + 30 = 38, plus Vals.NTroncosVoIP
        /// when Vals.TemVoip is set. The total is capped at Vals.NTroncosTotal.
        /// </summary>
        public int GetTroncosTotal() {
            int total = Vals.TemVoip ? Vals.NTroncosVoIP : 0;
            foreach (TipoPlacas p in Slots) total += Troncos(p);
            return System.Math.Min(total, Vals.NTroncosTotal);
        }

        public override void Parse(XmlReader r) {
            while (r.Read())
                if (r.NodeType == XmlNodeType.Element && r.Name == "board" && Slots.Count < Vals.NPlacas)
                    Slots.Add((TipoPlacas)System.Enum.Parse(typeof(TipoPlacas), r.ReadString()));
        }
    }

    /// <summary>
    /// Trunks of the E1 boards, and which of them are private lines.
    /// </summary>
    internal class TroncoDigital : E2pElement {
        private readonly Eeprom owner;
        private readonly List<int> privativas = new List<int>();

        public TroncoDigital(Eeprom owner) : base("digitalLines") { this.owner = owner; }

        /// <summary>
        /// Same test as the full overload, with the board type and index thrown away.
        /// </summary>
        public bool CheckTrDig(int tronco) {
            TipoPlacas p = TipoPlacas.PLSEMPLACA;
            int i = 0;
            return CheckTrDig(tronco, ref p, ref i);
        }

        /// <summary>
        /// Finds the board of a trunk: its type and the trunk's position on it. True when it is an
        /// E1 board.
        /// </summary>
        public bool CheckTrDig(int tronco, ref TipoPlacas placa, ref int indice) {
            // Trunks are numbered from 0. For example, with slots PLTR4 and PLE1, trunk 6 passes
            // the first board (0 to 3, so inicio becomes 4) and falls in 4 to 33. That gives placa
            // PLE1, indice 2, and a result of true.
            int inicio = 0;
            foreach (TipoPlacas p in owner.Placas.Slots) {
                int n = Placas.Troncos(p);
                if (tronco >= inicio && tronco < inicio + n) {
                    placa = p;
                    indice = tronco - inicio;
                    return p == TipoPlacas.PLE1;
                }
                inicio += n;
            }
            // A trunk past all boards, such as a VoIP trunk, gives PLSEMPLACA and false, and
            // indice is left unchanged.
            placa = TipoPlacas.PLSEMPLACA;
            return false;
        }

        public bool ChkTroncoLinhaPrivativa(int tronco) {
            // A trunk counts as private only when it lies on an E1 board and was listed by Parse.
            return CheckTrDig(tronco) && privativas.Contains(tronco);
        }

        public override void Parse(XmlReader r) {
            while (r.Read()) {
                if (r.NodeType == XmlNodeType.Element && r.Name == "line") {
                    // The file numbers lines from 1; subtracting 1 gives the 0-based trunk number
                    // that CheckTrDig uses.
                    int tr = int.Parse(r.GetAttribute("value")) - 1;
                    using (XmlReader sub = r.ReadSubtree())
                        while (sub.Read())
                            if (sub.NodeType == XmlNodeType.Element && sub.Name == "privateLine" && Util.SNLookup(sub.ReadString()) == 1)
                                privativas.Add(tr);
                }
            }
        }
    }

    /// <summary>
    /// Trunk groups with their day and night attendant numbers.
    /// </summary>
    internal class Feixes : E2pElement {
        private readonly Eeprom owner;
        private readonly FeixeContainer[] feixes;

        public class FeixeContainer {
            public string RamDiurno = string.Empty, RamNoturno = string.Empty;
        }

        public Feixes(Eeprom owner) : base("lineGroups") {
            this.owner = owner;
            // Holds one container per trunk group, up to Vals.NFeixes, each with empty numbers
            // until parsed.
            feixes = new FeixeContainer[Vals.NFeixes];
            for (int i = 0; i < feixes.Length; i++) feixes[i] = new FeixeContainer();
        }

        /// <summary>
        /// Returns the container itself, so changes made through it stay in the table.
        /// </summary>
        public FeixeContainer this[int f] { get { return feixes[f]; } }

        public override void Parse(XmlReader r) {
            while (r.Read()) {
                if (r.NodeType == XmlNodeType.Element && r.Name == "lineGroup") {
                    // The lineGroup value is used as the index as is, without the -1 applied to
                    // lines.
                    int f = int.Parse(r.GetAttribute("value"));
                    using (XmlReader sub = r.ReadSubtree()) {
                        while (sub.Read()) {
                            if (sub.NodeType != XmlNodeType.Element) continue;
                            if (sub.Name == "dayExt")
                                feixes[f].RamDiurno = Util.GetDashOrNum(sub, Util.gdnTipo.gdnRamal, owner);
                            else if (sub.Name == "nightExt")
                                feixes[f].RamNoturno = Util.GetDashOrNum(sub, Util.gdnTipo.gdnRamal, owner);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The PABX phone book: global entries, and entries of each extension (by port).
    /// </summary>
    internal class AgendaE2p : E2pElement {
        private readonly Eeprom owner;

        public class Agenda_t {
            public string AgendaCPCT = string.Empty, Nome = string.Empty;
        }

        public class Individual {
            /// <summary>
            /// Maps a port to that extension's entries, and each entry index to its entry.
            /// </summary>
            private readonly Dictionary<int, Dictionary<int, Agenda_t>> ramais = new Dictionary<int, Dictionary<int, Agenda_t>>();
            public bool Contains(int port) { return ramais.ContainsKey(port); }
            /// <summary>
            /// Reading a port that has no table adds an empty one; use Contains to test a port
            /// without adding it.
            /// </summary>
            public Dictionary<int, Agenda_t> this[int port] {
                get {
                    if (!ramais.ContainsKey(port)) ramais[port] = new Dictionary<int, Agenda_t>();
                    return ramais[port];
                }
            }
        }

        public readonly Dictionary<int, Agenda_t> AgendaGlobal = new Dictionary<int, Agenda_t>();
        public readonly Individual AgendaIndividual = new Individual();

        public AgendaE2p(Eeprom owner) : base("phonebook") { this.owner = owner; }

        public override void Parse(XmlReader r) {
            Dictionary<int, Agenda_t> atual = AgendaGlobal;
            // Starts at -1, so no entry counts as being outside an extension until one has been
            // seen.
            int profundidade = -1;
            while (r.Read()) {
                if (r.NodeType != XmlNodeType.Element) continue;
                if (r.Name == "extension") {
                    // The extension's number is turned into a port through NumFlex. A number with
                    // no port gives Protocol.INVALIDO, and its entries are stored under that key.
                    atual = AgendaIndividual[owner.NumFlex.GetIndex(r.GetAttribute("value"))];
                    profundidade = r.Depth;
                }
                else if (r.Name == "entry") {
                    // An entry no deeper than the last extension element is not inside it, so
                    // storage goes back to the global book. For example, an extension at depth 1
                    // keeps its depth-2 entries, while a later depth-1 entry is global.
                    if (r.Depth <= profundidade) atual = AgendaGlobal;
                    Agenda_t a = new Agenda_t();
                    // An entry with the same value replaces the earlier one in that book.
                    atual[int.Parse(r.GetAttribute("value"))] = a;
                    using (XmlReader sub = r.ReadSubtree()) {
                        while (sub.Read()) {
                            if (sub.NodeType != XmlNodeType.Element) continue;
                            if (sub.Name == "number") a.AgendaCPCT = sub.ReadString();
                            else if (sub.Name == "name") a.Nome = sub.ReadString();
                        }
                    }
                }
            }
        }
    }
}
