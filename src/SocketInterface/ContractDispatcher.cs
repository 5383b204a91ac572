using System;

namespace Dratavo.SocketInterface
{
    /// <summary>
    /// Reads a message's body as the contract T and hands it to the handler.
    /// </summary>
    public class ContractDispatcher<T> : IContractDispatcher where T : Contract<T>, new()
    {
        private readonly Action<ISocketInterface, T> _handler;

        public ContractDispatcher(Action<ISocketInterface, T> handler)
        {
            _handler = handler;
        }

        public void Dispatch(ISocketInterface socketInterface, Message message)
        {
            _handler(socketInterface, Contract<T>.FromJson(message.Body));
        }
    }
}
