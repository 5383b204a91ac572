/*
 * Tells others a client's connection ended without a leave request first.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class UserDisconnectNotification : Contract<UserDisconnectNotification>
    {
        public int ClientID { get; set; }
    }
}
