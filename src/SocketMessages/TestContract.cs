namespace Dratavo.SocketMessages
{
    /// <summary>
    /// Carries Handshake's message type, so it needs no answer of its own.
    /// </summary>
    public class TestContract : Handshake
    {
        public byte[] Message { get; set; }
    }
}
