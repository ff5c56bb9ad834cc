/*
 * Keeps a group number and an outgoing group number for each extension, in a dictionary keyed by
 * the extension string and filled from extension elements in XML. Entries are created on demand by
 * the indexer. ParseRamal also goes through the indexer, so parsing an extension adds it.
 */
using System.Xml;
using System.Collections.Generic;

namespace Norrezo.MesaMP.Eeprom
{
    class Ramais : E2pElement
    {
        private readonly Eeprom owner;

        public class RamaisContainer
        {
            public int Grupo, GrupoDIU;
            /// <summary>
            /// Clear sets both fields to -1, while a new container starts at 0 until Clear is
            /// called.
            /// </summary>
            public void Clear() { Grupo = GrupoDIU = -1; }
        }

        private Dictionary<string, RamaisContainer> ramais = null;

        public Ramais(Eeprom owner) : base("extensions")
        {
            this.owner = owner;
            ramais = new Dictionary<string, RamaisContainer>();
        }

        public bool Exists(string ramal)
        {
            return ramais.ContainsKey(ramal);
        }

        public RamaisContainer this[string logico]
        {
            get
            {
                // Before adding a missing key, it drops at most one existing entry whose key
                // NumFlex no longer resolves to a valid index.
                if(!ramais.ContainsKey(logico))
                {
                    foreach(KeyValuePair<string, RamaisContainer> ini in ramais)
                    {
                        if(owner.NumFlex.GetIndex(ini.Key) == Norrezo.PABX.Protocol.INVALIDO)
                        {
                            ramais.Remove(ini.Key);
                            // Leaving the loop right after Remove stops the foreach from going on
                            // over a changed dictionary, which would throw.
                            break;
                        }
                    }
                    ramais.Add(logico, new RamaisContainer());
                }
                return ramais[logico];
            }
        }

        public override void Parse(XmlReader r)
        {
            while(r.Read())
            {
                if(r.NodeType == XmlNodeType.Element && r.Name == "extension")
                {
                    string ramal = r.GetAttribute("value");
                    using(XmlReader sub_r = r.ReadSubtree())
                        ParseRamal(sub_r, ramal);
                }
            }
        }

        private void ParseRamal(XmlReader r, string ramal)
        {
            while(r.Read())
            {
                if(r.NodeType == XmlNodeType.Element)
                {
                    // Child elements other than group and outGroup are skipped, and int.Parse
                    // throws on text that is not a number.
                    if(r.Name == "group")
                        this[ramal].Grupo = int.Parse(r.ReadString());
                    else if(r.Name == "outGroup")
                        this[ramal].GrupoDIU = int.Parse(r.ReadString());
                    else continue;
                }
            }
        }
    }
}
