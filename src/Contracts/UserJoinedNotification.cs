/*
 * Carries the new member, sent to the rest of the session.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class UserJoinedNotification : Contract<UserJoinedNotification>
    {
        public SessionUser User { get; set; }
    }
}
