/*
 * A session member: the server gives ClientID per connection, while UserID is whatever the join
 * carried.
 */
namespace Dratavo.Voice.Contracts
{
    public class SessionUser
    {
        public int ClientID { get; set; }

        public int? UserID { get; set; }

        public string DisplayName { get; set; }

        public string AvatarUrl { get; set; }

        public string InGameName { get; set; }

        public string InGameRegion { get; set; }
    }
}
