/*
 * Event arguments for MessageReceived, carrying one received message.
 */
using System;

namespace Dratavo.SocketInterface
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; private set; }
    }
}
