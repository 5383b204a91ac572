/*
 * Codec settings sent at join; the example uses 48000 and 20 milliseconds.
 */
namespace Dratavo.Voice.Contracts
{
    public class CodecInfo
    {
        public int SampleRate { get; set; }

        public int PacketMilliseconds { get; set; }
    }
}
