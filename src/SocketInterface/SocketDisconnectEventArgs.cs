/*
 * Event arguments for Disconnected, carrying why the connection ended, such as ConnectionLost.
 */
using System;

namespace Dratavo.SocketInterface
{
    public class SocketDisconnectEventArgs : EventArgs
    {
        public SocketDisconnectEventArgs(SocketDisconnectReason reason)
        {
            Reason = reason;
        }

        public SocketDisconnectReason Reason { get; private set; }
    }
}
