/*
 * Frames and unframes packets for a TCP link. Each frame is a header byte, a 16-bit address, a
 * type byte, an id byte, a 16-bit length, the payload and a trailer byte, with multi-byte fields
 * high byte first. Connect starts an asynchronous receive loop whose chunks feed DecodeInfo.
 * DecodeInfo keeps its state in fields between calls, so a frame split across reads is
 * reassembled, and complete frames are raised through OnData on the receive thread. Send builds
 * the same frame for Upgrade requests.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Updater {
    /// <summary>
    /// The numeric values travel as the frame's type byte, so the member order must match the peer.
    /// </summary>
    public enum NetworkProtocol
    {
        Mesa = 0,   // significa que a informação se refere a atualização das mesas
        File,       // significa que o pacote pertence a transmissão de um arquivo
        Open,       // indica o inicio de uma comunicação
        Bilhete,    // retorna um bilhete afim de reconectar caso perca o servidor
        Update,     // comunicação relativa a uma atualização de mesas
        Chat,
        Upgrade,    // comunicação relativa a um upgrade de arquivos
        End
    }

    /// <summary>
    /// Sent as the id byte of File packets. Main treats any id other than Begin, Length and Data as
    /// the end of a file.
    /// </summary>
    public enum NetProtFile
    {
        Begin = 0,  // indica o inicio de uma transmissão contendo o nome do arquivo
        Data,       // indica que o pacote contém dados do arquivo especificado
        End,        // termina o envio do arquivo atual
        Length             // inicio de uma transmissão, contendo o tamanho do arquivo
    };

    public enum NetProtUpgrade { 
        RequestUpgrade = 0,  // solicita o upgrade do mesamp indicando a versão atual
        StartUpgrade,        // indica o inicio de um upgrade
        RequestSetup,        // solicita os arquivos necessários para o funcionamento
        EndFiles
    }

    /// <summary>
    /// Endereco and Tamanho are 16-bit values (0 to 65535). Info always has exactly Tamanho bytes.
    /// </summary>
    class NetworkPacket {
        public int Endereco;
        public int Tamanho;
        public NetworkProtocol Tipo;
        public byte Id;
        public byte[] Info;
    };

    delegate void OnDataEvent(NetworkPacket data);
    delegate void OnDisconnectEvent();

    class MesaClient {
        /// <summary>
        /// Frame delimiters. A received frame is delivered only if its last byte equals Tail.
        /// </summary>
        private const byte Head = 0x5A, Tail = 0xA5;
        private enum Estados {
            Head = 0, AddH, AddL, Tipo, Id, LenH, LenL, Info, Tail
        };

        /// <summary>
        /// A frame longer than this buffer simply spans several reads, since the decoder state
        /// survives between them.
        /// </summary>
        private byte[] receiveBuffer = new byte[1500];
        private Socket socket;
        /// <summary>
        /// Written by Disconnect, possibly on the receive thread, and read before re-arming the
        /// receive.
        /// </summary>
        private volatile Boolean isRunning = false;
        private NetworkPacket Packet;
        private Estados Estado;
        private int index;

        internal event OnDataEvent OnData;
        internal event OnDisconnectEvent OnDisconnect;

        /// <summary>
        /// Returns 0 on success, the socket error code for a SocketException, or -1 for any other
        /// failure. An existing connection is closed first, which raises OnDisconnect.
        /// </summary>
        internal int Connect(string address, int port) {
            try {
                if (socket != null) {
                    Disconnect();
                }
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(address, port);
                socket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, new AsyncCallback(receivedData), this);
            }
            catch (SocketException err) {
                socket = null;
                return err.ErrorCode;
            }
            catch {
                socket = null;
                return (-1);
            }
            isRunning = true;
            return 0;
        }

        /// <summary>
        /// A zero byte count comes from either a closed connection or a failed EndReceive; both
        /// lead to Disconnect. That sets isRunning to false, so no further receive is started.
        /// </summary>
        private void receivedData(IAsyncResult ar) {
            try {
                int read = 0;
                try {
                    read = socket.EndReceive(ar);
                }
                catch { }
                if (read > 0) {
                    byte[] rb = new byte[read];
                    Array.Copy(receiveBuffer, rb, read);
                    DecodeInfo(rb);
                }
                if (read == 0) {
                    Disconnect();
                }
                if (isRunning) {
                    socket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, new AsyncCallback(receivedData), this);
                }
            }
            catch {
                Disconnect();
            }
        }

        /// <summary>
        /// OnDisconnect is raised only when a socket was open, so repeated calls raise it at most
        /// once per connection.
        /// </summary>
        internal void Disconnect() {
            isRunning = false;
            try {
                if (socket != null) {
                    try {
                        // A connection the peer reset can't be shut down; it is still closed.
                        try { socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
                        socket.Close();
                    }
                    finally {
                        socket = null;
                    }
                    if (OnDisconnect != null) 
                        OnDisconnect.Invoke();
                }
            }
            catch { }
        }

        private void sendData(byte[] data) {
            try {
                if (socket != null) {
                    socket.Send(data);
                }
            }
            catch {
                Disconnect();
            }
        }

        /// <summary>
        /// Método que extrai as informações do buffer de recebimento de acordo com o protocolo da mesa e envia para processamento
        /// </summary>
        /// <param name="data">o buffer com dados recebidos</param>
        private void DecodeInfo(byte[] data) {
            // analisa byte a byte a mensagem recebida
            foreach (var b in data) { 
                // prepara caso haja algum erro no automato
                if ( Estado > Estados.Tail ) 
                    Estado = Estados.Head ;
                // The header is searched for byte by byte, and bytes before it are ignored. After
                // it, each state consumes exactly one byte except Info, which consumes Tamanho
                // bytes.
                switch (Estado) {
                    case Estados.Head:
                        if( b == Head) {
                            Packet = new NetworkPacket();
                            Estado = Estados.AddH;
                        }
                        break;
                    case Estados.AddH:
                        // For example, address bytes 0x01 then 0x02 give Endereco 258; the length
                        // uses the same scheme.
                        Packet.Endereco = (b << 8) & 0xFF00;
                        Estado = Estados.AddL;
                        break;
                    case Estados.AddL:
                        Packet.Endereco |= b & 0x00FF;
                        Estado = Estados.Tipo;
                        break;
                    case Estados.Tipo:
                        Packet.Tipo = (NetworkProtocol)b;
                        Estado = Estados.Id;
                        break;
                    case Estados.Id:
                        Packet.Id = b;
                        Estado = Estados.LenH;
                        break;
                    case Estados.LenH:
                        Packet.Tamanho = (b << 8) & 0xFF00;
                        Estado = Estados.LenL;
                        break;
                    case Estados.LenL:
                        Packet.Tamanho |= b & 0x00FF;
                        index = 0;
                        Packet.Info = new byte[Packet.Tamanho];
                        // A zero-length payload goes straight to the trailer check, leaving Info
                        // as an empty array.
                        Estado = Packet.Tamanho == 0 ? Estados.Tail : Estados.Info;
                        break;
                    case Estados.Info:
                        Packet.Info[index++] = b;
                        if ( index == Packet.Tamanho)
                            Estado = Estados.Tail;
                        break;
                    case Estados.Tail:
                        // A wrong trailer drops the packet silently; the decoder then looks for
                        // the next header either way.
                        if( b == Tail && OnData != null )
                            OnData.Invoke(Packet);
                        Estado = Estados.Head;
                        break;
                }
            }
        }

        /// <summary>
        /// Frames are always sent with address 0 and type Upgrade, adding 8 bytes to the payload.
        /// For example, RequestSetup with null info becomes Head, 0, 0, type, 2, 0, 0, Tail.
        /// </summary>
        internal void Send(NetProtUpgrade id, byte[] info) {
            int tamanho = info == null ? 0 : info.Length;
            byte[] p = new byte[tamanho + 8];
            int i = 0;

            p[i++] = Head; p[i++] = 0; p[i++] = 0; p[i++] = (byte)(NetworkProtocol.Upgrade);
            p[i++] = (byte)id;
            p[i++] = (byte)((tamanho & 0xFF00) >> 8);
            p[i++] = (byte)(tamanho & 0x0FF);

            if (tamanho != 0) { 
                Array.Copy(info, 0, p, i, tamanho);
                i += tamanho;
            }

            p[i++] = Tail;

            sendData(p);
        }


    }
}
