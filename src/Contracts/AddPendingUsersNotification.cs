/*
 * Notification carrying an array of user IDs, sent by the stub server's pending add command.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class AddPendingUsersNotification : Contract<AddPendingUsersNotification>
    {
        public int[] UserIDs { get; set; }
    }
}
