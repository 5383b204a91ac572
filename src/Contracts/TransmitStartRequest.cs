/*
 * Empty request; the stub server passes a TransmitStartNotification to the others.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class TransmitStartRequest : Contract<TransmitStartRequest>
    {
    }
}
