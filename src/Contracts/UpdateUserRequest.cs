/*
 * New profile fields; the stub server replaces all four, so unchanged ones must be sent again.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class UpdateUserRequest : Contract<UpdateUserRequest>
    {
        public string DisplayName { get; set; }

        public string AvatarUrl { get; set; }

        public string InGameName { get; set; }

        public string InGameRegion { get; set; }
    }
}
