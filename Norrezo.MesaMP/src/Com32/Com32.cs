/*
 * Holds the console's single link and routes the PABX packets. Open picks the mode from
 * Configuracao. In client mode, it reuses one NetworkClient and connects it to the MesaMP server.
 * In server mode, it opens a TCP socket to the PABX, feeds the received bytes one at a time into a
 * Protocol decoder, and sends the activation request for this console's port. Both paths end in
 * DecodePacket, which gives refreshes to RefreshParser, checks the PABX id before finishing the
 * opening, and passes call records to the Tarifador.
 */
using Norrezo.MesaMP.Com32.Network;
using Norrezo.MesaMP.Com32.Sockets;
using Norrezo.MesaMP.Config;
using Norrezo.PABX;

namespace Norrezo.MesaMP.Com32.Comunicacao
{
    /// <summary>
    /// The console's link: to the MesaMP server (client mode, NetworkClient) or straight to the
    /// PABX (server mode, pmodel's Protocol over TCP). Both hand the PABX packets to DecodePacket.
    /// </summary>
    internal static class Com32
    {
        /// <summary>This console's extension port; 0 until the opening sets it.</summary>
        public static int QuemSouEu;
        /// <summary>
        /// True from FinalizaAberturaComunic until the next FechaComunicacao, which marks that the
        /// opening has finished.
        /// </summary>
        public static bool FimInicializa;
        public static RefreshParser Refresh = new RefreshParser();
        public static NetworkClient Network;
        public static Protocol Pabx;
        private static ClientSocket pabxSocket;

        public static void UpdateID(int id)
        {
            QuemSouEu = id;
        }

        /// <summary>
        /// Opens the link of the configured mode; false when the other end is not there.
        /// </summary>
        public static bool Open()
        {
            if (!Configuracao.Comunicacao.Server)
            {
                // The client is made and its handler added only once, so a retry after a failed
                // Connect reuses it without adding DecodePacket twice.
                if (Network == null)
                {
                    Network = new NetworkClient();
                    Network.OnMesaMessage += DecodePacket;
                }
                return Network.Connect(Configuracao.Comunicacao.HostMesa, Configuracao.Comunicacao.PortMesa);
            }
            ClientSocket s = new ClientSocket();
            // ClientSocket.Connect returns 0 only on success; any other value is a socket error.
            if (s.Connect(Configuracao.Comunicacao.HostPabx, Configuracao.Comunicacao.PortPabx) != 0)
                return false;
            // Stored before the handlers are wired, so OnDisconnected can tell this socket from an
            // older one.
            pabxSocket = s;
            Pabx = new Protocol(s.Send);
            Pabx.OnDecodePacket += DecodePacket;
            // OnRead runs on the socket's reader thread. Bytes go to Decode in arrival order, and
            // the decoder raises OnDecodePacket whenever a packet is complete.
            s.OnRead += (c, data) => { foreach (byte b in data) Pabx.Decode(b); };
            // Close clears pabxSocket before it disconnects. So only an unexpected drop of the
            // current socket passes the check and starts the reconnect timer.
            s.OnDisconnected += c => {
                // Lost, not closed here: the console retries.
                if (pabxSocket == c)
                {
                    pabxSocket = null;
                    MesaMP.Mesa.FechaComunicacao();
                    MesaMP.Mesa.StartReconnectTimer();
                }
            };
            // The configured port becomes this console's address before the activation request
            // carries it to the PABX.
            UpdateID(Configuracao.Comunicacao.Porta);
            Pabx.TransmitePacote(Protocol.Comandos.RXPEDATIVARMESAPC, null, (Protocol.Enderecos)QuemSouEu);
            MesaMP.Mesa.StopReconnectTimer();
            return true;
        }

        public static void Close()
        {
            if (Network != null) Network.Disconnect();
            if (pabxSocket != null)
            {
                // pabxSocket is cleared before Disconnect, so the OnDisconnected handler sees a
                // different socket and schedules no reconnect.
                Pabx.ShutdownTransmitter();
                ClientSocket s = pabxSocket;
                pabxSocket = null;
                s.Disconnect();
            }
        }

        public static void DecodePacket(Protocol.Enderecos endereco, Protocol.Comandos tipo, byte[] info)
        {
            switch (tipo)
            {
                case Protocol.Comandos.TXREFRESHCOMPLETO:
                    // false marks a complete refresh and true a spontaneous one; both use the same
                    // parser.
                    Refresh.Process(info, false);
                    break;
                case Protocol.Comandos.TXREFRESHESPONTANEO:
                    Refresh.Process(info, true);
                    break;
                case Protocol.Comandos.TXIDPABX:
                    // The first byte of info is the PABX id. An allowed id finishes the opening
                    // and then asks for a full refresh; any other id closes the link and shows an
                    // error.
                    if (Norrezo.OEM.Company.AllowId((Protocol.PabxIds)info[0]))
                    {
                        MesaMP.Mesa.FinalizaAberturaComunic();
                        Pabx.TransmitePacote(Protocol.Comandos.RXPEDREFRESH, null, (Protocol.Enderecos)QuemSouEu);
                    }
                    else
                    {
                        MesaMP.Mesa.FechaComunicacao();
                        MesaMP.Mesa.ShowErro(Resource.ErroMesaId);
                    }
                    break;
                case Protocol.Comandos.TXBILHETAGEM:
                    Bilhetagem.Tarifador.Registra(info);
                    break;
            }
        }
    }
}
