using System.Collections.Generic;
using System.IO;
using System.Text;
using Norrezo.MesaMP.Com32.Network;
using Norrezo.MesaMP.Com32.Sockets;
using Norrezo.MesaMP.Config;
using Norrezo.MesaMP.Crypt;

namespace Norrezo.MesaMP.Bilhetagem
{
	/// <summary>
	/// Static holder for the billing server; the private constructor stops instantiation.
	/// </summary>
	public class Tarifador
	{
		private Tarifador() { } 

		private static string filename
		{ get { return Profile.Path + "trf.dat"; } }

		private static ServerSocket Server;
		private static List<ClientSocket> Clients;
		
		public static void Open()
		{
			// Opens only when both settings are on and no server is already running, so repeated
			// calls do nothing.
			if (Configuracao.Comunicacao.Server &&
				Configuracao.Comunicacao.Tarifador && Server == null)
			{
				Clients = new List<ClientSocket>();
				Server = new ServerSocket();
				Server.OnClientAccepted += ClientAccepted;
				Server.OnClientDisconnected += ClientDisconnected;
				Server.Open(Configuracao.Comunicacao.PortTarifador);
			}
		}

		public static void Close()
		{
			if (Server != null)
			{
				Clients.Clear();
				Server.Close();
				Clients = null;
				Server = null;
			}
		}

		/// <summary>
		/// Records queued while no client was connected are replayed to the newly accepted client
		/// only, then the file is deleted.
		/// </summary>
		private static void ClientAccepted(ClientSocket socket)
		{
			Clients.Add(socket);
			// Verifica se existem bilhetes de callout, caso exista envia
			// para o concentrador sedex
			if (File.Exists(filename))
			{
				// FileShare.None keeps Send from appending to the file while it is being read.
				using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					using (StreamReader sr = new StreamReader(fs))
					{
						while (sr.Peek() >= 0)
							socket.Send(Encoding.ASCII.GetBytes(sr.ReadLine() + "\n"));
					}
				}
				File.Delete(filename);
			}
		}

		private static void ClientDisconnected(ClientSocket socket)
		{
			Clients.Remove(socket);
		}
		
		/// <summary>
		/// A call record from the PABX: stored in the month's table, then sent to the billing
		/// clients when the billing server is open.
		/// </summary>
		public static void Registra(byte[] info)
		{
			Bilhete bil = new Bilhete(info);
			string tabela = Profile.Path + "data/bil" + bil.Data.ToString("yyyyMM") + ".dat";
			System.Data.DataSet db = Bilhete.CreateDataSet();
			if (File.Exists(tabela))
				CryptDB.Decrypt(ref db, tabela);
			db.Tables["bil"].Rows.Add(bil.FillRow(db.Tables["bil"].NewRow()));
			CryptDB.Crypt(ref db, tabela);
			if (Server != null)
				Send(bil);
		}

		/// <summary>
		/// Each record is one ASCII line ending in "\n", sent to every connected client, or
		/// appended to the queue file when none is connected.
		/// </summary>
		public static void Send(Bilhete bil) {
			// Bilhete montado para envio
			string texto = bil.ToString();
			// Converte bilhete texto para bytes ascii para envio
			byte[] data = Encoding.ASCII.GetBytes(texto+"\n");
			// Envia texto para os clientes, caso não exista cliente
			// grava o bilhete no arquivo temporario
			// que será enviado quando o concentrador sedex
			// estabelecer a conexão
			if (Clients.Count > 0) {
				foreach(ClientSocket socket in Clients)
					socket.Send(data);
			}
			else {
				// Append creates the file on first use and adds to it on later calls.
				using(FileStream fs = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.None)) {
					using(StreamWriter sw = new StreamWriter(fs)) {
						sw.WriteLine(texto);
					}
				}
			}
		}
	}
}
