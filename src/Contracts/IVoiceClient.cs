/*
 * Connection view of a voice client: its port, connection flag, disconnect call and event.
 */
using System;
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public interface IVoiceClient
    {
        event EventHandler<SocketDisconnectEventArgs> Disconnected;

        bool IsConnected { get; }

        int Port { get; }

        void Disconnect(SocketDisconnectReason reason);
    }
}
