/*
 * Names one user ID, unlike the add notification, which carries several.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class RemovePendingUserNotification : Contract<RemovePendingUserNotification>
    {
        public int UserID { get; set; }
    }
}
