/*
 * One received voice packet: sender's ID, sequence number, timestamp, and the audio bytes with
 * their length.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class TransmitNotification : Contract<TransmitNotification>
    {
        public int SenderID { get; set; }

        public uint SequenceNumber { get; set; }

        public uint Timestamp { get; set; }

        public byte[] VoiceData { get; set; }

        public int VoiceDataLength { get; set; }
    }
}
