/*
 * Host name, IP address and port, sent by the stub server's failover command.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class FailoverNotification : Contract<FailoverNotification>
    {
        public string HostName { get; set; }

        public string IPAddress { get; set; }

        public int Port { get; set; }
    }
}
