/*
 * Connects TCP and UDP to one address and port. It then reads TCP frames on a background thread
 * and passes each to the base class until the stream ends or fails, which disconnects with
 * ConnectionLost.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dratavo.Logging;

namespace Dratavo.SocketInterface
{
    public class ClientSocketInterface : BaseSocketInterface
    {
        private static readonly LogCategory Logger = new LogCategory("ClientSocketInterface");

        private readonly string _ipAddress;

        private readonly ClientSocketOptions _options;

        public ClientSocketInterface(string ipAddress, int port, ClientSocketOptions options)
        {
            _ipAddress = ipAddress;
            Port = port;
            _options = options;
        }

        public int Port { get; private set; }

        /// <summary>
        /// Connects TCP within the timeout, starts reading its frames, and opens UDP to the same
        /// address and port. Returns false when the server can't be reached.
        /// </summary>
        public bool Connect(int millisecondsTimeout)
        {
            // IPAddress.Parse takes only a literal address. It runs before the try, so a malformed
            // address throws instead of returning false.
            var endPoint = new IPEndPoint(IPAddress.Parse(_ipAddress), Port);
            try
            {
                TcpSocket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // A fault in the connect attempt surfaces from Wait as an AggregateException,
                // caught below; a timeout only returns false.
                if (!TcpSocket.ConnectAsync(endPoint).Wait(millisecondsTimeout))
                {
                    Logger.Warn("Connection timed out", new { endPoint });
                    return false;
                }

                UdpSocket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                UdpSocket.EnableBroadcast = (_options & ClientSocketOptions.EnableBroadcast) != 0;
                // A connected UDP socket needs no address to send and takes in only datagrams from
                // that address and port.
                UdpSocket.Connect(endPoint);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to connect to " + endPoint);
                return false;
            }

            // Set before the reader starts, since the reader's error path checks it.
            IsConnected = true;
            new Thread(ReadFrames) { IsBackground = true, Name = "ClientSocketReader" }.Start();
            return true;
        }

        private void ReadFrames()
        {
            try
            {
                // Passing false leaves the socket open when the stream is disposed; Disconnect
                // closes it.
                using (var stream = new NetworkStream(TcpSocket, false))
                {
                    Message message;
                    while ((message = Message.Read(stream)) != null)
                    {
                        RaiseMessageReceived(message);
                    }
                }
            }
            catch (Exception e)
            {
                // After a local Disconnect, the failure comes from the closed socket and is not
                // logged.
                if (IsConnected)
                {
                    Logger.Warn(e, "Connection failed");
                }
            }

            // If Disconnect already ran, this call only disposes the sockets again and raises
            // nothing.
            Disconnect(SocketDisconnectReason.ConnectionLost);
        }
    }
}
