/*
 * A chat line passed on to the others, with the sending client's ID.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class ChatMessageNotification : Contract<ChatMessageNotification>
    {
        public int SenderID { get; set; }

        public string Body { get; set; }
    }
}
