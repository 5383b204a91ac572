/*
 * Holds the socket pair of one connection and the shared send and disconnect logic. A derived
 * class creates and connects the sockets and feeds incoming frames to RaiseMessageReceived.
 * Contracts go out framed by Message, over TCP with SendContract or as one datagram with
 * SendPacket.
 */
using System;
using System.Net.Sockets;
using Dratavo.Logging;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// A TCP socket for frames in both directions and a UDP socket for datagrams, to the same
    /// server port. Connecting them is left to the derived class.
    /// </summary>
    public abstract class BaseSocketInterface : ISocketInterface, IDisposable
    {
        private static readonly LogCategory Logger = new LogCategory("SocketInterface");

        /// <summary>
        /// Serialises TCP writes so frames sent from two threads are not written into each other.
        /// </summary>
        private readonly object _sendSync = new object();

        /// <summary>
        /// Makes reading and clearing IsConnected one step, so among racing Disconnect calls only
        /// one sees true.
        /// </summary>
        private readonly object _disconnectSync = new object();

        protected bool _isDisposing;

        protected BaseSocketInterface()
        {
            IncomingDataChannelProcessor = new IncomingDataChannelProcessor(this);
        }

        public event EventHandler<SocketDisconnectEventArgs> Disconnected;

        public event EventHandler<MessageEventArgs> MessageReceived;

        /// <summary>
        /// Written into the header of every frame sent from here; it stays 0 until a derived class
        /// sets it.
        /// </summary>
        public int ClientID { get; protected set; }

        public bool IsConnected { get; protected set; }

        public IncomingDataChannelProcessor IncomingDataChannelProcessor { get; private set; }

        internal Socket TcpSocket { get; set; }

        internal Socket UdpSocket { get; set; }

        public void SendContract<T>(Contract<T> contract) where T : Contract<T>, new()
        {
            var data = Message.FromContract(ClientID, contract).ToBytes();
            lock (_sendSync)
            {
                TcpSocket.Send(data);
            }
        }

        public void SendPacket<T>(Contract<T> contract) where T : Contract<T>, new()
        {
            SendPacket(Message.FromContract(ClientID, contract));
        }

        public void SendPacket(Message message)
        {
            // Sends the bytes as they are: a contract's whole frame, or, for FromRawOutgoing, bare
            // bytes with no header.
            UdpSocket.Send(message.ToBytes());
        }

        internal void RaiseMessageReceived(Message message)
        {
            var messageReceived = MessageReceived;
            if (messageReceived != null)
            {
                messageReceived(this, new MessageEventArgs(message));
            }
        }

        /// <summary>
        /// Closes both sockets. Disconnected is raised once, by the call that ends a connection.
        /// </summary>
        public void Disconnect(SocketDisconnectReason reason)
        {
            bool wasConnected;
            lock (_disconnectSync)
            {
                wasConnected = IsConnected;
                IsConnected = false;
            }

            // Sockets are disposed on every call, after IsConnected was cleared above. Reader
            // threads blocked on them then fail and, seeing false, end without logging.
            if (TcpSocket != null)
            {
                TcpSocket.Dispose();
            }

            if (UdpSocket != null)
            {
                UdpSocket.Dispose();
            }

            if (wasConnected)
            {
                Logger.Info("Disconnected", new { reason });
                var disconnected = Disconnected;
                if (disconnected != null)
                {
                    // Raised after both sockets are closed and outside the lock, on the thread
                    // that called Disconnect.
                    disconnected(this, new SocketDisconnectEventArgs(reason));
                }
            }
        }

        public virtual void Dispose()
        {
            _isDisposing = true;
            Disconnect(SocketDisconnectReason.Disposed);
        }
    }
}
