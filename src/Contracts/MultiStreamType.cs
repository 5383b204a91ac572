/*
 * Multi-stream modes for a join request; only None is defined.
 */
namespace Dratavo.Voice.Contracts
{
    public enum MultiStreamType
    {
        None
    }
}
