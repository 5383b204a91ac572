/*
 * Why a connection ended; the base and client sockets raise ConnectionLost and Disposed.
 */
namespace Dratavo.SocketInterface
{
    public enum SocketDisconnectReason
    {
        FailedHandshake,
        ConnectionLost,
        Disposed
    }
}
