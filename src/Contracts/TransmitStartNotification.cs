/*
 * Tells the others in a session which client began transmitting.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class TransmitStartNotification : Contract<TransmitStartNotification>
    {
        public int ClientID { get; set; }
    }
}
