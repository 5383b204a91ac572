using System;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// As a flags enum, 0 means no options; EnableBroadcast sets Socket.EnableBroadcast on the UDP
    /// socket.
    /// </summary>
    [Flags]
    public enum ClientSocketOptions
    {
        EnableBroadcast = 1
    }
}
