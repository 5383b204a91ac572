/*
 * Lets dispatchers for different contract types be stored and called alike.
 */
namespace Dratavo.SocketInterface
{
    public interface IContractDispatcher
    {
        void Dispatch(ISocketInterface socketInterface, Message message);
    }
}
