/*
 * The session's users, as returned for a GetUsersRequest.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class GetUsersResponse : Contract<GetUsersResponse>
    {
        public SessionUser[] Users { get; set; }
    }
}
