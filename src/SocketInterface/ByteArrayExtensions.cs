/*
 * Reads and writes fixed-size integers at a byte offset through BinaryPrimitives, so the byte
 * order is explicit rather than the machine's.
 */
using System;
using System.Buffers.Binary;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// Frame headers are little-endian (LE), RTP headers big-endian (BE).
    /// </summary>
    public static class ByteArrayExtensions
    {
        public static int ToInt32LE(this byte[] data, int offset)
        {
            // Lowest byte first: 10 00 00 00 gives 16. Fewer than four bytes from offset throws
            // ArgumentOutOfRangeException.
            return BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
        }

        public static bool ToBooleanLE(this byte[] data, int offset)
        {
            // Any nonzero byte reads as true.
            return data[offset] != 0;
        }

        public static ushort ToUInt16BE(this byte[] data, int offset)
        {
            // Highest byte first: 01 02 gives 258.
            return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));
        }

        public static uint ToUInt32BE(this byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
        }

        public static void SetBytesBE(this byte[] data, ushort value, int offset)
        {
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset), value);
        }

        public static void SetBytesBE(this byte[] data, uint value, int offset)
        {
            // Writes the highest byte first, so 258 becomes 00 00 01 02 at the offset.
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset), value);
        }

        public static void BlockCopy(this byte[] source, int sourceOffset, byte[] destination, int destinationOffset, int count)
        {
            Buffer.BlockCopy(source, sourceOffset, destination, destinationOffset, count);
        }
    }
}
