using System;
using System.Buffers.Binary;
using System.IO;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// A frame is a 13-byte header and a body. Header ints are little-endian: sender's ClientID
    /// (0-3), body size (4-7), message type (8-11), IsSerialized (12).
    /// </summary>
    public class Message
    {
        public const int HeaderSize = 13;

        private readonly byte[] _data;

        private Message(MessageHeader header, byte[] data)
        {
            Header = header;
            _data = data;
        }

        /// <summary>
        /// Null for a raw outgoing message, which has no frame.
        /// </summary>
        public MessageHeader Header { get; private set; }

        public byte[] Body
        {
            get { return _data.AsSpan(HeaderSize).ToArray(); }
        }

        /// <summary>
        /// The bytes are sent as they are, without a frame header.
        /// </summary>
        public static Message FromRawOutgoing(byte[] bytes)
        {
            return new Message(null, bytes);
        }

        public static Message FromContract<T>(int clientId, Contract<T> contract) where T : Contract<T>, new()
        {
            var body = contract.ToJson();
            var data = new byte[HeaderSize + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(0), clientId);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), body.Length);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), Contract<T>.MessageType);
            data[12] = (byte)(Contract<T>.IsSerialized ? 1 : 0);
            body.CopyTo(data, HeaderSize);
            return FromFrame(data);
        }

        /// <summary>
        /// Returns null unless the data is exactly one whole frame.
        /// </summary>
        public static Message FromFrame(byte[] data)
        {
            if (data.Length < HeaderSize || data.ToInt32LE(4) != data.Length - HeaderSize)
            {
                return null;
            }

            return new Message(new MessageHeader(data.ToInt32LE(0), data.ToInt32LE(8)), data);
        }

        /// <summary>
        /// Reads one frame from the stream. Returns null when the stream ends before a header.
        /// </summary>
        public static Message Read(Stream stream)
        {
            var header = new byte[HeaderSize];
            if (stream.ReadAtLeast(header, HeaderSize, false) < HeaderSize)
            {
                return null;
            }

            var data = new byte[HeaderSize + header.ToInt32LE(4)];
            header.CopyTo(data, 0);
            stream.ReadExactly(data, HeaderSize, data.Length - HeaderSize);
            return FromFrame(data);
        }

        public byte[] ToBytes()
        {
            return _data;
        }
    }
}
