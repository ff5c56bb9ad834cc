/*
 * Thin threaded wrappers around TCP sockets. A ClientSocket either connects by itself or is built
 * by ServerSocket from an accepted socket. Start runs a background reader that copies each
 * received chunk and raises OnRead. The end of the stream, a receive or send error, or an explicit
 * call all lead to Disconnect, which closes the socket and raises OnDisconnected at most once.
 * ServerSocket accepts on a background thread and keeps the live clients in a locked list; each
 * client leaves that list on disconnect, and Close disconnects every client still listed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Norrezo.MesaMP.Com32.Sockets
{
    public delegate void ClientReadEvent(ClientSocket socket, byte[] data);
    public delegate void ClientSocketEvent(ClientSocket socket);

    /// <summary>
    /// A TCP connection whose received bytes arrive through OnRead on a reader thread;
    /// OnDisconnected is raised once, whoever closes it.
    /// </summary>
    public class ClientSocket
    {
        private Socket socket;
        /// <summary>
        /// Holds 0 while open and 1 after the first Disconnect. Interlocked.Exchange lets only one
        /// of several concurrent callers, such as the reader and a sender, go on to close the
        /// socket.
        /// </summary>
        private int closed;

        public event ClientReadEvent OnRead;
        public event ClientSocketEvent OnDisconnected;

        public ClientSocket() { }

        internal ClientSocket(Socket s)
        {
            socket = s;
        }

        public string RemoteAddress
        {
            // Returns an empty string when no socket exists; otherwise, the peer's IP address
            // without the port.
            get { return socket == null ? string.Empty : ((IPEndPoint)socket.RemoteEndPoint).Address.ToString(); }
        }

        /// <summary>
        /// 0 when connected, else the socket error.
        /// </summary>
        public int Connect(string host, int port)
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(host, port);
            }
            catch (SocketException e)
            {
                socket = null;
                // An ErrorCode of 0 is turned into -1, so a failure never returns the 0 that means
                // connected.
                return e.ErrorCode == 0 ? -1 : e.ErrorCode;
            }
            Start();
            return 0;
        }

        internal void Start()
        {
            // A background thread does not keep the process alive after the last window closes.
            new Thread(Reader) { IsBackground = true }.Start();
        }

        private void Reader()
        {
            // The buffer is reused between reads, so each chunk is copied out first. For example,
            // 10 bytes received become a new 10-byte array that a handler may keep after the next
            // Receive.
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                // Receive returns 0 when the peer closes, which ends the loop.
                while ((n = socket.Receive(buffer)) > 0)
                {
                    byte[] data = new byte[n];
                    Array.Copy(buffer, data, n);
                    if (OnRead != null) OnRead(this, data);
                }
            }
            catch { }
            // Reached on every exit from the loop, whether the stream ended or an exception was
            // swallowed.
            Disconnect();
        }

        public void Send(byte[] data)
        {
            try
            {
                // The lock serializes sends from several threads, so two packets never interleave
                // on the stream.
                lock (this) socket.Send(data);
            }
            catch
            {
                Disconnect();
            }
        }

        public void Disconnect()
        {
            // A socket that never connected returns here without raising OnDisconnected.
            if (socket == null || Interlocked.Exchange(ref closed, 1) == 1) return;
            try { socket.Shutdown(SocketShutdown.Both); } catch { }
            socket.Close();
            if (OnDisconnected != null) OnDisconnected(this);
        }
    }

    /// <summary>
    /// Accepts TCP clients on a port; each one is handed on as a started ClientSocket.
    /// </summary>
    public class ServerSocket
    {
        private TcpListener listener;
        private readonly List<ClientSocket> clients = new List<ClientSocket>();

        public event ClientSocketEvent OnClientAccepted;
        public event ClientSocketEvent OnClientDisconnected;

        public ServerSocket() { }

        public void Open(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    // The disconnect handler is attached, and the client is listed, before Start.
                    // So no data or disconnect can arrive before the client is registered.
                    ClientSocket c = new ClientSocket(listener.AcceptSocket());
                    c.OnDisconnected += s => {
                        lock (clients) clients.Remove(s);
                        if (OnClientDisconnected != null) OnClientDisconnected(s);
                    };
                    lock (clients) clients.Add(c);
                    if (OnClientAccepted != null) OnClientAccepted(c);
                    c.Start();
                }
            }
            catch { }
        }

        public void Close()
        {
            listener.Stop();
            ClientSocket[] l;
            // Copies the list under the lock first, because each Disconnect runs the handler that
            // removes that client from clients.
            lock (clients) l = clients.ToArray();
            foreach (ClientSocket c in l) c.Disconnect();
        }
    }
}
