/*
 * Settings a client joins with: server address, session as InstanceID, profile, optional tokens
 * and codec. The example fills the address, session, name, auth token and codec.
 */
namespace Dratavo.Voice.Contracts
{
    public class VoiceConnectionInfo
    {
        public string IPAddress { get; set; }

        public string InstanceID { get; set; }

        public string DisplayName { get; set; }

        public string AvatarUrl { get; set; }

        public int? UserID { get; set; }

        public string InGameName { get; set; }

        public string InGameRegion { get; set; }

        public long? AccessToken { get; set; }

        public string AuthToken { get; set; }

        public CodecInfo CodecInfo { get; set; }
    }
}
