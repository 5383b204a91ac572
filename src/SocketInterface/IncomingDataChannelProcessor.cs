/*
 * Pulls datagrams off a socket interface's UDP socket on a background thread started by Start. It
 * makes one blocking Receive at a time, for as long as the interface reports it is connected.
 */
using System;
using System.Threading;
using Dratavo.Logging;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// Reads the UDP socket on a background thread. Each datagram goes to HandlePacket; one that
    /// it declines and that is a whole frame is raised as MessageReceived.
    /// </summary>
    public class IncomingDataChannelProcessor
    {
        private static readonly LogCategory Logger = new LogCategory("IncomingDataChannelProcessor");

        private readonly BaseSocketInterface _socketInterface;

        public IncomingDataChannelProcessor(BaseSocketInterface socketInterface)
        {
            _socketInterface = socketInterface;
        }

        /// <summary>
        /// Read again for each datagram, so it can be set or replaced while running; true means the
        /// datagram was handled.
        /// </summary>
        public Func<BaseSocketInterface, byte[], bool> HandlePacket { get; set; }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "IncomingDataChannel" }.Start();
        }

        private void Run()
        {
            // 65536 bytes holds any UDP datagram, so none is cut short.
            var buffer = new byte[65536];
            while (_socketInterface.IsConnected)
            {
                try
                {
                    // Copied out because buffer is reused for the next datagram.
                    var data = buffer.AsSpan(0, _socketInterface.UdpSocket.Receive(buffer)).ToArray();
                    var handlePacket = HandlePacket;
                    if (handlePacket != null && handlePacket(_socketInterface, data))
                    {
                        continue;
                    }

                    // Anything that is not exactly one whole frame gives null and is dropped.
                    var message = Message.FromFrame(data);
                    if (message != null)
                    {
                        _socketInterface.RaiseMessageReceived(message);
                    }
                }
                catch (Exception e)
                {
                    // While connected, a failure is logged and reading goes on; after Disconnect
                    // the loop ends quietly.
                    if (_socketInterface.IsConnected)
                    {
                        Logger.Warn(e, "Failed to process an incoming datagram");
                    }
                }
            }
        }
    }
}
