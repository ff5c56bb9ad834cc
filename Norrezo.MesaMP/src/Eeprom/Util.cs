/*
 * Helpers for the EEPROM XML readers. List lookups turn text into an index, and GetDashOrNum turns
 * a typed reference element into a short code string when its type is among the gdnTipo flags
 * allowed.
 */
using System.Xml;

namespace Norrezo.MesaMP.Eeprom
{
    static class Util
    {
        /// <summary>
        /// Returns the index of the first exact, case-sensitive match, or -1 if there is none;
        /// SNLookup maps "no" to 0 and "yes" to 1.
        /// </summary>
        public static int ListLookup(string val, string[] list)
        {
            for(int i = 0; i < list.Length; i++)
                if(val == list[i]) return i;
            return -1;
        }

        public static string[] SNList = new string[] { "no", "yes" };
        public static int SNLookup(string val)
        {
            return ListLookup(val, SNList);
        }

        public enum gdnTipo
        {
            gdnRamal    = (1 << 0),
            gdnGrupo    = (1 << 1),
            gdnTronco   = (1 << 2),
            gdnFeixe    = (1 << 3),
            gdnAgenda   = (1 << 4),
            /// <summary>
            /// Combined masks: 3 is gdnRamal | gdnGrupo, and 12 is gdnTronco | gdnFeixe.
            /// </summary>
            gdnRamGrp   = 3,
            gdnTrnFxe   = 12
        }

        public static string GetDashOrNum(XmlReader read, gdnTipo rg, Eeprom owner)
        {
            string ret = string.Empty;

            int val;
            // The attribute must be read before ReadString, which moves the reader past the
            // element's start.
            string tipo = read.GetAttribute("type");
            string txt = read.ReadString();

            // The checks run in order and stop at the first type that rg allows and the attribute
            // names. Any other type, or a number outside its inclusive range, leaves the empty
            // string: type phonebook with text 7 gives A7, and with text 120 gives empty.
            if(((rg & gdnTipo.gdnGrupo) != 0) && (tipo == "group"))
            {
                val = int.Parse(txt);
                if(val >= 0 && val <= Norrezo.PABX.Vals.NGrupos)
                    ret = "G" + txt;
            }

            else if(((rg & gdnTipo.gdnFeixe) != 0) && (tipo == "linegroup"))
            {
                val = int.Parse(txt);
                if(val >= 0 && val <= Norrezo.PABX.Vals.NFeixes)
                    ret = "F" + txt;
            }

            else if(((rg & gdnTipo.gdnAgenda) != 0) && (tipo == "phonebook"))
            {
                val = int.Parse(txt);
                if(val >= 0 && val <= 99)
                    ret = "A" + txt;
            }

            else if(((rg & gdnTipo.gdnTronco) != 0) && (tipo == "line"))
            {
                val = int.Parse(txt);
                if(val >= 0 && val <= Norrezo.PABX.Vals.NTroncosTotal)
                    ret = txt;
            }

            else if(((rg & gdnTipo.gdnRamal) != 0) && (tipo == "ext"))
            {
                // Extensions go through NumFlex, from the text to an index and back to a number
                // string.
                ret = owner.NumFlex.GetNum(owner.NumFlex.GetIndex(txt));
            }

            return ret;
        }
    }
}
