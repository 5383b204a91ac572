/*
 * Decoded header of a received frame: sender's ClientID and message type. Body size and
 * IsSerialized are not kept.
 */
namespace Dratavo.SocketInterface
{
    public class MessageHeader
    {
        public MessageHeader(int clientId, int messageType)
        {
            ClientID = clientId;
            MessageType = messageType;
        }

        public int ClientID { get; private set; }

        public int MessageType { get; private set; }
    }
}
