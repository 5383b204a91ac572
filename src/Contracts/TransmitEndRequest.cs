/*
 * Empty request; the stub server passes a TransmitEndNotification to the others.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class TransmitEndRequest : Contract<TransmitEndRequest>
    {
    }
}
