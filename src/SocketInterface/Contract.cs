using System.Text.Json;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// A message sent as a frame: the header carries MessageType and IsSerialized, the body is
    /// the contract as UTF-8 JSON.
    /// </summary>
    public abstract class Contract<T> where T : Contract<T>, new()
    {
        public static readonly int MessageType = Hash(typeof(T).Name);

        public static readonly bool IsSerialized = true;

        /// <summary>
        /// The runtime type is written, so a derived contract keeps its own fields.
        /// </summary>
        public byte[] ToJson()
        {
            return JsonSerializer.SerializeToUtf8Bytes(this, GetType());
        }

        public static T FromJson(byte[] json)
        {
            return JsonSerializer.Deserialize<T>(json);
        }

        /// <summary>
        /// FNV-1a, which is the same in every process where string.GetHashCode is not.
        /// </summary>
        private static int Hash(string name)
        {
            uint hash = 2166136261;
            foreach (var c in name)
            {
                hash = unchecked((hash ^ c) * 16777619);
            }

            return unchecked((int)hash);
        }
    }
}
