/*
 * Reads the lines section of an EEPROM XML configuration into a fixed table of per-line group and
 * enabled values. It also classifies a line index as analog, VoIP or cellular. E2pElement keeps a
 * header string and requires a Parse that consumes an XmlReader, and Troncos passes "lines" as
 * that header. The classification methods consult the owning Eeprom's digital-line and board data.
 */
namespace Norrezo.MesaMP.Eeprom {
    using System;
    using System.Xml;

    internal abstract class E2pElement {
        protected readonly string header;
        public string Header {
            get { return header; }
        }
        public E2pElement(string h) {
            header = h;
        }

        public abstract void Parse(XmlReader r);
    }

    internal class Troncos : E2pElement {
        private readonly Eeprom owner;
        /// <summary>
        /// One entry per line up to NTroncosTotal, all created in the constructor, so Parse and the
        /// indexer write into and return existing objects.
        /// </summary>
        private TroncosContainer[] troncos;

        public Troncos(Eeprom owner)
            : base("lines") {
            this.owner = owner;
            this.troncos = new TroncosContainer[Norrezo.PABX.Vals.NTroncosTotal];
            for (int i = 0; i < Norrezo.PABX.Vals.NTroncosTotal; i++) {
                this.troncos[i] = new TroncosContainer();
            }
        }

        public TroncosContainer this[int t] {
            get {
                if (t >= Norrezo.PABX.Vals.NTroncosTotal) {
                    throw new Exception("tronco >= NTroncosTotal");
                }
                return this.troncos[t];
            }
        }



        public override void Parse(XmlReader r) {
            while (r.Read()) {
                if (r.NodeType == XmlNodeType.Element && r.Name == "line") {
                    // The value attribute is one-based, so value "3" fills slot 2; lines numbered
                    // past the table are skipped without reading their children.
                    int tr = int.Parse(r.GetAttribute("value")) - 1;
                    if (tr < this.troncos.Length) {
                        // ReadSubtree limits ParseTronco to this line's children, so its loop
                        // stops at the line's end tag and the outer loop carries on after it.
                        using (var subr = r.ReadSubtree()) {
                            ParseTronco(subr, tr);
                        }
                    }
                }
            }

        }
        private void ParseTronco(XmlReader r, int tronco) {
            while (r.Read()) {
                if (r.NodeType == XmlNodeType.Element) {
                    if (r.Name == "group") {
                        this.troncos[tronco].Feixe = int.Parse(r.ReadString());
                    }
                    else if (r.Name == "enabled") {
                        this.troncos[tronco].Estado = Util.SNLookup(r.ReadString());
                    }
                }
            }

        }
        public bool CheckTrAnalog(int tronco) {

            if (owner.TroncoDigital.CheckTrDig(tronco)) {
                return false;
            }
            if (tronco >= owner.Placas.GetTroncosTotal()) {
                return false;
            }
            if (Norrezo.PABX.Vals.TemVoip && tronco >= owner.Placas.GetTroncosTotal() - Norrezo.PABX.Vals.NTroncosVoIP) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This test mirrors CheckTrAnalog: with VoIP present, a non-digital line is VoIP only in
        /// the top NTroncosVoIP slots of the installed total, e.g. 8 to 11 of 12.
        /// </summary>
        public bool CheckTrVoIP(int tronco) {
            if (!Norrezo.PABX.Vals.TemVoip) {
                return false;
            }
            if (owner.TroncoDigital.CheckTrDig(tronco)) {
                return false;
            }
            if (tronco >= owner.Placas.GetTroncosTotal()) {
                return false;
            }

            if (tronco < owner.Placas.GetTroncosTotal() - Norrezo.PABX.Vals.NTroncosVoIP) {
                return false;
            }
            return true;
        }
        public bool CheckTrCel(int tronco) {
            if (!CheckTrAnalog(tronco)) {
                return false;
            }

            // r starts as PLSEMPLACA, so the line is rejected unless CheckTrDig sets it to one of
            // the three cellular board types.
            TipoPlacas r = TipoPlacas.PLSEMPLACA;
            int j = 0;
            if (owner.TroncoDigital.CheckTrDig(tronco, ref r, ref j)) {
                return false;
            }
            if (r != TipoPlacas.PLTRCEL4 && r != TipoPlacas.PLTRCEL2 && r != TipoPlacas.PLTRCEL1) {
                return false;
            }
            return true;
        }

        public class TroncosContainer {
            public int Estado, Feixe;
        }
    }
}
