/*
 * Empty contract the stub server echoes over UDP after recording the sender's address.
 */
using Dratavo.SocketInterface;

namespace Dratavo.SocketMessages
{
    public class Handshake : Contract<Handshake>
    {
    }
}
