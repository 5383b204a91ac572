/*
 * Outcome of a join; the stub server uses Success and InvalidPass.
 */
namespace Dratavo.Voice.Contracts
{
    public enum JoinSessionStatus
    {
        Success,
        ConnectionFailed,
        InvalidPass
    }
}
