/*
 * Named stages of a voice connection, Disconnected through Connected.
 */
namespace Dratavo.Voice.Contracts
{
    public enum ConnectionState
    {
        Disconnected,
        Joining,
        Connecting,
        Handshaking,
        Connected
    }
}
