/*
 * Tells the others in a session which client ended transmitting.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class TransmitEndNotification : Contract<TransmitEndNotification>
    {
        public int ClientID { get; set; }
    }
}
