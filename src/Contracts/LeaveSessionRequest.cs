/*
 * Empty request to leave the session; the stub server then shuts the connection.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class LeaveSessionRequest : Contract<LeaveSessionRequest>
    {
    }
}
