/*
 * Empty request contract with no fields of its own.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class TransmitRequest : Contract<TransmitRequest>
    {
    }
}
