/*
 * Holds one group number and one name for each account code, in a fixed array of NContas entries
 * created up front, and fills them from XML. Parse walks the code elements, takes the account
 * index from their value attribute, and reads their outGroup and name children into that entry.
 */
using System;
using System.Xml;

namespace Norrezo.MesaMP.Eeprom
{
    class CodConta : E2pElement
    {
        private readonly Eeprom owner;

        public class CContaContainer
        {
            public int Grupo;
            public string Nome;
        }

        private CContaContainer[] cconta = null;

        public CodConta(Eeprom owner) : base("accountCode")
        {
            this.owner = owner;
            // Every slot is filled at construction, so the indexer never returns null for an index
            // in range.
            cconta = new CContaContainer[Norrezo.PABX.Vals.NContas];
            for(int i = 0; i < Norrezo.PABX.Vals.NContas; i++)
                cconta[i] = new CContaContainer();
        }

        public CContaContainer this[int c]
        {
            get
            {
                // Only the upper bound is checked here; a negative index fails in the array access
                // instead.
                if(c >= Norrezo.PABX.Vals.NContas)
                    throw new Exception("conta >= NContas");
                return cconta[c];
            }
        }

        public override void Parse(XmlReader r)
        {
            while(r.Read())
            {
                if(r.NodeType == XmlNodeType.Element && r.Name == "code")
                {
                    // The value attribute is used directly as the array index, so it must lie
                    // between 0 and NContas - 1.
                    int conta = int.Parse(r.GetAttribute("value"));
                    using(XmlReader sub_r = r.ReadSubtree())
                    {
                        while(sub_r.Read())
                        {
                            if(sub_r.NodeType == XmlNodeType.Element)
                            {
                                if(sub_r.Name == "outGroup")
                                    cconta[conta].Grupo = int.Parse(sub_r.ReadString());
                                else if(sub_r.Name == "name")
                                    cconta[conta].Nome = sub_r.ReadString();
                                else continue;
                            }
                        }
                    }
                }
            }
        }
    }
}
