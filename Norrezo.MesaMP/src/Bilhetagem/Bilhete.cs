/*
 * Decodes a call-accounting record from the PABX into fields, formats it as a fixed-width text
 * line, and copies it to and from a DataSet row. The byte constructor turns the flag bitmask into
 * a string of digit characters, one per set bit. The boolean properties and SqlFlagSet/SqlFlagClr
 * test that string, not the bits. CreateDataSet defines the column names and types that FillRow
 * and FromRow rely on, so all three must change together.
 */
using System;
using System.Text;
using System.Data;
using Norrezo.MesaMP.Agenda;
using Norrezo.PABX;

namespace Norrezo.MesaMP.Bilhetagem
{
	public class Bilhete
	{
		public string Flag;
		public string Ramal;
		public byte Tronco;
		public int Conta;
		public byte SipIntegrado;
		public DateTime Data;
		public DateTime Duracao;
		public byte Tempo;
		public string Numero;

		public enum Flags { Transferencia = 1, Entrada = 2, GuardaNoturno = 3, CodConta = 4, LinhaPriv = 5, TrTronco = 6, RamTronco = 7 }
		public enum fFlags { fTransferencia = 1, fEntrada = 2, fGuardaNoturno = 4, fCodConta = 8,
			fLinhaPriv = 16, fTrTronco = 32, fRamTronco = 64 }

		public Bilhete() { }

		/// <summary>
		/// A TXBILHETAGEM record: fFlags, extension port (2), trunk, account code (2), SIP
		/// integration, day, month, year - 2000, hour, minute, duration hours, minutes, seconds,
		/// ring time, then the number in ASCII.
		/// </summary>
		public Bilhete(byte[] info)
		{
			// Each set bit i appends the digit i+1, which matches the Flags values; for example,
			// info[0] = 0x0A (bits 1 and 3) gives "24", meaning Entrada and CodConta.
			StringBuilder f = new StringBuilder();
			for (int i = 0; i < 7; i++)
				if ((info[0] & (1 << i)) != 0)
					f.Append(i + 1);
			Flag = f.ToString();
			Ramal = Eeprom.InterfacePabx.Eeprom.NumFlex.GetNum(Protocol.cPorta(info[1], info[2]));
			Tronco = info[3];
			Conta = Protocol.cPorta(info[4], info[5]);
			SipIntegrado = info[6];
			// Bytes 7 to 11 are day, month, year minus 2000, hour and minute; out-of-range values
			// make the DateTime constructor throw.
			Data = new DateTime(2000 + info[9], info[8], info[7], info[10], info[11], 0);
			// The duration is stored as a time of day in year 1, so a duration of 24 hours or more
			// would throw.
			Duracao = new DateTime(1, 1, 1, info[12], info[13], info[14]);
			Tempo = info[15];
			// Every byte after the 16-byte header is the number, so a 16-byte record gives an
			// empty Numero.
			Numero = Encoding.ASCII.GetString(info, 16, info.Length - 16);
		}

		/// <summary>
		/// Builds a DataView row filter in which the '*' wildcards match the digit anywhere in the
		/// flag string; for example, Flags.Entrada gives "flag like '*2*'".
		/// </summary>
		public static string SqlFlagSet(Flags f) { return "flag like '*" + ((int)f).ToString("d") + "*'"; }
		public static string SqlFlagClr(Flags f) { return "not flag like '*" + ((int)f).ToString("d") + "*'"; }

		#region properties
		/// <summary>
		/// A plain substring search is enough because each flag code is a single digit.
		/// </summary>
		public bool Transferencia { get { return Flag.IndexOf(((int)Flags.Transferencia).ToString("d")) >= 0; } }
		public bool Entrada { get { return Flag.IndexOf(((int)Flags.Entrada).ToString("d")) >= 0; } }
		public bool GuardaNoturno { get { return Flag.IndexOf(((int)Flags.GuardaNoturno).ToString("d")) >= 0; } }
		public bool CodConta { get { return Flag.IndexOf(((int)Flags.CodConta).ToString("d")) >= 0; } }
		public bool LinhaPriv { get { return Flag.IndexOf(((int)Flags.LinhaPriv).ToString("d")) >= 0; } }
		public bool TrTronco { get { return Flag.IndexOf(((int)Flags.TrTronco).ToString("d")) >= 0; } }
		public bool RamTronco { get { return Flag.IndexOf(((int)Flags.RamTronco).ToString("d")) >= 0; } }
		#endregion

		public override string ToString()
		{
			return ToString(false);
		}

		public string ToString(bool findName)
		{
			StringBuilder s = new StringBuilder();
			// Night-guard records print only the extension, the date and a resource text.
			if (GuardaNoturno)
			{
				s.Append(' ');
				string z = "    " + Ramal;
				// Left-pads with spaces and keeps the last four characters, so "12" becomes "  12"
				// and a longer extension is cut to its last four characters.
				s.Append(z.Substring(z.Length - 4));
				s.Append("        ");
				s.Append(Data.ToString("dd/MM/yyyy HH:mm"));
				s.Append("                      ");
				s.Append(Resource.guarda);
			}
			else
			{
				char c;
				// The prefix marks a transfer (* or &) or a trunk transfer (# or $); the second
				// symbol of each pair is used when LinhaPriv is set.
				if (Transferencia)
					c = LinhaPriv ? '&' : '*';
				else if (TrTronco)
					c = LinhaPriv ? '$' : '#';
				else
					c = LinhaPriv ? '+' : ' ';
				s.Append(c);
				string z = "    " + Ramal;
				s.Append(z.Substring(z.Length - 4));
				s.Append(Entrada ? '<' : ' ');
				z = "  " + Tronco.ToString();
				s.Append(z.Substring(z.Length - 2));
				s.Append(' ');
				// The account column is three characters wide and stays blank unless CodConta is
				// set; an account of 1234 would show as "234".
				z = "   ";
				if (CodConta)
					z += Conta.ToString();
				s.Append(z.Substring(z.Length - 3));
				s.Append(' ');
				s.Append(Data.ToString("dd/MM/yyyy HH:mm "));
				s.Append(Duracao.ToString(" HH:mm:ss "));
				if (Entrada)
				{
					// 255 marks an unanswered incoming call; any other value is the ring time, so
					// 7 becomes " 07s " padded to six characters.
					if (Tempo == 255)
						z = "nAtend";
					else
						z = string.Format(" {0:00}s ", Tempo);
					z += "      ";
				}
				else
					z = "      "; // 6 spaces
				s.Append(z.Substring(0, 6));
				// Values from 1 to NSipInts are printed; any other value, such as 0, prints five
				// blanks.
				if (SipIntegrado >= 1 && SipIntegrado <= Vals.NSipInts)
					s.AppendFormat("  {0:00} ", SipIntegrado); // 5 spaces
				else
					s.Append("     ");
				z = Numero;
				// The number is looked up only when it is non-empty and findName is true; a name
				// that is found replaces the number, wrapped in parentheses.
				if (!z.Equals(string.Empty))
					if (findName)
					{
						string nm = AgendaExterna.Agenda.Locate(z);
						if (nm != null)
							z = '(' + nm + ')';
					}
				s.Append(z);
			}
			return s.ToString();
		}

		#region DataSet
		public DataRow FillRow(DataRow r)
		{
			r["flag"] = Flag;
			r["ramal"] = Ramal;
			r["tronco"] = Tronco;
			r["cconta"] = Conta;
			r["sipint"] = SipIntegrado;
			r["data"] = Data;
			r["duracao"] = Duracao;
			r["tempo"] = Tempo;
			r["numero"] = Numero;
			return r;
		}

		public void FromRow(DataRowView r)
		{
			Flag = (string)r["flag"];
			Ramal = (string)r["ramal"];
			Tronco = (byte)r["tronco"];
			Conta = (int)r["cconta"];
			// An account code above NContas is reset to 0.
			if (Conta > Vals.NContas)
				Conta = 0;
			// Falls back to 255 if reading or casting sipint throws, for example when the row
			// holds DBNull.
			try
			{
				SipIntegrado = (byte)r["sipint"];
			}
			catch
			{
				SipIntegrado = 255;
			}
			Data = (DateTime)r["data"];
			Duracao = (DateTime)r["duracao"];
			Tempo = (byte)r["tempo"];
			Numero = (string)r["numero"];
		}

		public static DataSet CreateDataSet()
		{
			DataSet d = new DataSet("bilhetagem");
			DataTable t = d.Tables.Add("bil");
			t.Columns.Add("flag", typeof(string));
			t.Columns.Add("ramal", typeof(string));
			t.Columns.Add("tronco", typeof(byte));
			t.Columns.Add("cconta", typeof(int));
			t.Columns.Add("sipint", typeof(byte));
			t.Columns.Add("data", typeof(DateTime));
			t.Columns.Add("duracao", typeof(DateTime));
			t.Columns.Add("tempo", typeof(byte));
			t.Columns.Add("numero", typeof(string));
			return d;
		}
		#endregion
	}
}
