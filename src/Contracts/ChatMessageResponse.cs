/*
 * Answer to a chat request, telling whether it was accepted.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class ChatMessageResponse : Contract<ChatMessageResponse>
    {
        public bool Success { get; set; }
    }
}
