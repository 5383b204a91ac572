namespace Dratavo.SocketInterface
{
    /// <summary>
    /// The socket as a contract handler sees it.
    /// </summary>
    public interface ISocketInterface
    {
    }
}
