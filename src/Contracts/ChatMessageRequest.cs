/*
 * Chat text a client sends to its session.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class ChatMessageRequest : Contract<ChatMessageRequest>
    {
        public string Body { get; set; }
    }
}
