/*
 * Frames packets over a client socket in both directions: the constructor hooks the socket's read
 * event, and each received byte goes through a one-byte-at-a-time state machine that rebuilds a
 * packet and raises OnNetworkPacket once it is complete. Send builds outgoing packets in the same
 * layout. The layout is a head byte, a 16-bit big-endian address, a type byte, an id byte, a
 * 16-bit big-endian length, that many info bytes, and a tail byte.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Norrezo.MesaMP.Com32.Sockets;
using Norrezo.MesaMP.Config;
using Updater;

namespace Norrezo.MesaMP.Com32.Network
{
	internal class NetProt
	{
		// Constantes de Boolean
		public const byte True = 92;	// '\'
		public const byte False = 32+15;	// '/'
		// Constantes de bilhete
		public const byte SemBil = (byte)' ';	//  0x20
		public const byte BilRest = 45;	// 0x2D
		public const byte BilPriv = 61;	// 0x3D
		// Constantes de identificação (máximo é 127)
		public const byte IDXT74IP = 0x76;	// 118 = 0x76
		public const byte IDXIP270 = 86;	// 0x56
		public const byte IDXIP500 = 84+2*18;	// 120 = 0x78 
		public const byte IDXIP220 = 88;	// 0x58
		public const byte IDXIP240 = 55*2;	// 0x6E
		public const byte IDXT160 = 64+9;	// 0x49
		public const byte IDXT100 = 64+41;	// 0x69
		public const byte IDXT74LITE = 64+14;	// 0x4E
		public const byte IDG703 = 103;	// 0x67
		public const byte IDG703E = 71;	// 0x47
		public const byte IDXT320 = 0x20+83;	// 0x73
		public const byte IDXIP220LITE = 2*38;	// 0x4C
		public const byte IDGSMLITE = 4+111;	// 0x73
		public const byte IDGSM4 = 83;	// 0x53

		// Protocolo e Constantes
		private const byte NetHead = 90;	// 90 'Z'
		private const byte NetTail = 128+32+5;	// 165, '¥'
				
		/// <summary>
		/// OnReceiveData uses these values as indexes into Decode, so their order must match the
		/// handler order in the constructor.
		/// </summary>
		private enum Estados {Head, AddH, AddL, Tipo, Id, LenH, LenL, Info, Tail}
		private Estados Estado;
		
		private delegate void DecFunction(byte b);
		private DecFunction[] Decode;
		
		private int endereco;
		private int tamanho;
		private NetworkProtocol tipo;
		private byte identif;
		private byte[] info;
		private int index;
		
		public int Endereco {
			get {return endereco;}
			}

		public NetworkProtocol Tipo {
			get {return tipo;}
			}
		
		public byte Id {
			get {return identif;}
			}
		
		public byte[] Info {
			get {return info;}
			}
		
		private readonly ClientSocket socket;
		public string RemoteAddress { get { return socket.RemoteAddress; } }
		
		public event NetworkPacketEvent OnNetworkPacket;

		public NetProt(ClientSocket sock) {
			socket=sock;
			sock.OnRead += new ClientReadEvent(this.OnReceiveData);
			index=0;
			Estado=Estados.Head;
			// Same order as Estados: Head=0 through Tail=8.
			Decode=new DecFunction[]{
				new DecFunction(this.DecodeHead),new DecFunction(this.DecodeAddH),
				new DecFunction(this.DecodeAddL),new DecFunction(this.DecodeTipo),
				new DecFunction(this.DecodeId),
				new DecFunction(this.DecodeLenH),new DecFunction(this.DecodeLenL),
				new DecFunction(this.DecodeInfo), new DecFunction(this.DecodeTail)};
			info=null;
			}
		
		public void Disconnect() {
			socket.Disconnect();
			}
		
		/// <summary>
		/// Decoding state is kept across calls, so a packet split over several reads is still put
		/// back together.
		/// </summary>
		private void OnReceiveData(ClientSocket socket,byte [] data) {
			foreach(byte b in data) {
				if(Estado>Estados.Tail)
					Estado=Estados.Head;
				Decode[(int)Estado](b);
				}
			}

		/// <summary>
		/// Bytes are dropped until a head byte appears, which lets the parser resync after noise or
		/// a rejected packet.
		/// </summary>
		private void DecodeHead(byte b) {
			if(b==NetHead)
				Estado=Estados.AddH;
			}
		
		private void DecodeAddH(byte b) {
			// Big-endian: the bytes 0x01 then 0x2C give the address 0x012C, which is 300.
			endereco=(b<<8)&0xff00;
			Estado=Estados.AddL;
			}
		
		private void DecodeAddL(byte b) {
			endereco|=b&0xff;
			Estado=Estados.Tipo;
			}
		
		private void DecodeTipo(byte b) {
			tipo=(NetworkProtocol)b;
			Estado=Estados.Id;
			}
		
		private void DecodeId(byte b) {
			identif=b;
			Estado=Estados.LenH;
			}
		
		private void DecodeLenH(byte b) {
			tamanho=(b<<8)&0xff00;
			Estado=Estados.LenL;
			}
		
		private void DecodeLenL(byte b) {
			tamanho|=b&0xff;
			index=0;
			// A new buffer is made for each packet, so an Info array handed out earlier is not
			// overwritten. A length of zero leaves an empty array and jumps straight to the tail
			// check.
			info=new byte[tamanho];
			if(tamanho==0) {
				Estado=Estados.Tail;
				return;
				}
			Estado=Estados.Info;
			}
		
		private void DecodeInfo(byte b) {
			info[index++]=b;
			if(index==tamanho)
				Estado=Estados.Tail;
			}
		
		/// <summary>
		/// If the tail byte is wrong, the whole packet is dropped without notice. The handler runs
		/// synchronously, so Endereco, Tipo, Id and Info are read before the next byte can change
		/// them.
		/// </summary>
		private void DecodeTail(byte b) {
			if(b==NetTail)
				OnNetworkPacket(this);
			Estado=Estados.Head;
			}
		


		/// <summary>
		/// The packet is len plus 8 bytes: 7 header bytes and the tail, so len 3 gives 11 bytes.
		/// The address sent is this station's own. The info array must hold at least len bytes.
		/// </summary>
		public void Send(NetworkProtocol tipo, byte id, byte[] info, int len) {
			int endereco = Comunicacao.Com32.QuemSouEu;
			// cria pacote a ser enviado
			byte[] data = new byte[len+8];
			int i = 0;
			data[i++] = NetHead;
			data[i++] = (byte)((endereco & 0xFF00) >> 8);
			data[i++] = (byte)(endereco & 0xFF);
			data[i++] = (byte)tipo;
			data[i++] = id;
			data[i++] = (byte)((len & 0xFF00) >> 8);
			data[i++] = (byte)(len & 0xFF);
			if (len != 0) {
				Array.Copy(info, 0, data, i, len);
				i += len;
				}
			data[i++] = NetTail;
			socket.Send(data);
			}
		/// <summary>
		/// A null info is sent as a packet with zero length.
		/// </summary>
		public void Send(NetworkProtocol tipo, byte id, byte[] info) {
			Send(tipo, id, info,(info==null)?0:info.Length);
			}
		public void Send(NetworkProtocol tipo, byte[] info) {
			Send(tipo, 0, info,(info==null)?0:info.Length);
			}
		public void Send(NetworkProtocol tipo, byte id) {
			Send(tipo, id, null, 0);
			}
		
	}
}
