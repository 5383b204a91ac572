/*
 * The full updated member, sent after an UpdateUserRequest.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class UserUpdatedNotification : Contract<UserUpdatedNotification>
    {
        public SessionUser User { get; set; }
    }
}
