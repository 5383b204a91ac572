/*
 * Request to join a session, carrying the user's profile, client version, optional tokens and
 * codec. The stub server refuses it with InvalidPass when it has an auth token and AuthToken
 * differs.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class JoinSessionRequest : Contract<JoinSessionRequest>
    {
        public string SessionID { get; set; }

        public string DisplayName { get; set; }

        public string AvatarUrl { get; set; }

        public int? UserID { get; set; }

        public string InGameName { get; set; }

        public string InGameRegion { get; set; }

        public string ClientVersion { get; set; }

        public string AuthToken { get; set; }

        public long? AccessToken { get; set; }

        public CodecInfo CodecInfo { get; set; }

        public MultiStreamType WebRTCType { get; set; }
    }
}
