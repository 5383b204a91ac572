/*
 * Tells others, by ClientID, that a client left on request.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class UserLeftNotification : Contract<UserLeftNotification>
    {
        public int ClientID { get; set; }
    }
}
