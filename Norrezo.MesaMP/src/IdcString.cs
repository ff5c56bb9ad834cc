/*
 * Pairs a caller ID text with an integrated SIP number and renders the two as one string. A name
 * for that SIP number is put in front only when the number lies between 1 and NSipInts.
 */
using System;
using System.Text;
using Norrezo.PABX;

namespace Norrezo.MesaMP
{
    public class IdcString
    {
        public String Idc;
        public Int32 SipIntegrado;

        public IdcString(string bina, Int32 si)
        {
            Idc = bina;
            SipIntegrado = decodeSipIntegrado(si);
        }

		public override string ToString()
        {
            return buildString(Idc, SipIntegrado);
        }

        public static string buildString(string idc, Int32 sipint)
        {
            StringBuilder retString = new StringBuilder();
            if(sipint >= 1 && sipint <= Vals.NSipInts)
            {
                string name = Config.Naming.Names.SipIntegrado[sipint - 1];
                if (name.Equals(String.Empty))
                {
                    // With no name configured, the number is shown padded to two digits, so 3
                    // gives "SIP 03: " before the ID.
                    retString.AppendFormat("SIP {0:00}: ", sipint);
                }
                else
                {
                    retString.AppendFormat("{0}: ", name);
                }
            }
            retString.Append(idc);
            return retString.ToString();
        }

        /// <summary>
        /// Values from 1 to NSipInts are kept, and anything else, including 0, becomes 0xff.
        /// </summary>
        public static int decodeSipIntegrado(Int32 si)
        {
            if (si >= 1 && si <= Vals.NSipInts)
            {
                return si;
            }
            return 0xff;
        }

        /// <summary>
        /// A null IdcString makes this conversion throw NullReferenceException.
        /// </summary>
        public static implicit operator string(IdcString str)
        {
            return str.ToString();
        }
        /// <summary>
        /// Converting a plain string passes 0xff, the same value decodeSipIntegrado gives for
        /// out-of-range input.
        /// </summary>
        public static implicit operator IdcString(string str)
        {
            return new IdcString(str, 0xff);
        }
    }
}
