/*
 * Empty request; the stub server answers with the session's users in GetUsersResponse.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class GetUsersRequest : Contract<GetUsersRequest>
    {
    }
}
