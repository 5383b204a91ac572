// Stand-in for the voice server, which cannot be had here. It listens on 127.0.0.1, TCP and UDP
// on each port, keeps sessions in memory, answers and passes on the session messages, echoes UDP
// handshakes and relays every other datagram, as RTP, to the sender's session.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dratavo.SocketInterface;
using Dratavo.SocketMessages;
using Dratavo.Voice.Contracts;

namespace Dratavo.Voice.Server
{
    public class VoiceServer : IDisposable
    {
        private readonly object _sync = new object();

        private readonly List<Client> _clients = new List<Client>();

        private readonly List<Socket> _sockets = new List<Socket>();

        private readonly Dictionary<int, Action<Client, Message>> _handlers;

        private readonly string _authToken;

        private int _lastClientId;

        private volatile bool _disposed;

        /// <summary>
        /// With an auth token, a join that carries another token is refused with InvalidPass.
        /// </summary>
        public VoiceServer(string authToken = null)
        {
            _authToken = authToken;
            _handlers = new Dictionary<int, Action<Client, Message>>
            {
                { JoinSessionRequest.MessageType, OnJoinSession },
                { ChatMessageRequest.MessageType, OnChatMessage },
                { GetUsersRequest.MessageType, (client, message) => Send(client, new GetUsersResponse { Users = Members(client).Select(member => member.User).ToArray() }) },
                { UpdateUserRequest.MessageType, OnUpdateUser },
                { TransmitStartRequest.MessageType, (client, message) => SendToOthers(client, new TransmitStartNotification { ClientID = client.User.ClientID }) },
                { TransmitEndRequest.MessageType, (client, message) => SendToOthers(client, new TransmitEndNotification { ClientID = client.User.ClientID }) },
                { LeaveSessionRequest.MessageType, OnLeaveSession }
            };
        }

        /// <summary>
        /// The ports listened on; a port asked for as 0 is a free one.
        /// </summary>
        public List<int> Ports { get; } = new List<int>();

        public static void Main(string[] args)
        {
            var authIndex = Array.IndexOf(args, "--auth");
            var authToken = authIndex < 0 ? null : args[authIndex + 1];
            var ports = args.Where((arg, i) => authIndex < 0 || i < authIndex || i > authIndex + 1).Select(int.Parse);
            using (var server = new VoiceServer(authToken))
            {
                server.Start(ports);
                Console.WriteLine("Voice server listening on 127.0.0.1, port(s) " + string.Join(", ", server.Ports));
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    bool known;
                    try
                    {
                        known = server.Command(line);
                    }
                    catch (FormatException)
                    {
                        known = false;
                    }

                    Console.WriteLine(known ? "sent" : "commands: failover HOST IP PORT | instance ID | pending add USERID... | pending remove USERID | quit");
                }
            }
        }

        public void Start(IEnumerable<int> ports)
        {
            foreach (var port in ports)
            {
                var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
                listener.Listen();
                var endPoint = (IPEndPoint)listener.LocalEndPoint;
                var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                udp.Bind(endPoint);
                lock (_sync)
                {
                    _sockets.Add(listener);
                    _sockets.Add(udp);
                    Ports.Add(endPoint.Port);
                }

                Run(() => Accept(listener));
                Run(() => ReceiveDatagrams(udp));
            }
        }

        /// <summary>
        /// Sends a console line's notice to every connected client. Returns false for a line that
        /// is no command.
        /// </summary>
        public bool Command(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 4 && words[0] == "failover")
            {
                SendToAll(new FailoverNotification { HostName = words[1], IPAddress = words[2], Port = int.Parse(words[3]) });
            }
            else if (words.Length == 2 && words[0] == "instance")
            {
                SendToAll(new VoiceInstanceChangedNotification { InstanceID = words[1] });
            }
            else if (words.Length > 2 && words[0] == "pending" && words[1] == "add")
            {
                SendToAll(new AddPendingUsersNotification { UserIDs = words.Skip(2).Select(int.Parse).ToArray() });
            }
            else if (words.Length == 3 && words[0] == "pending" && words[1] == "remove")
            {
                SendToAll(new RemovePendingUserNotification { UserID = int.Parse(words[2]) });
            }
            else
            {
                return false;
            }

            return true;
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_sync)
            {
                foreach (var socket in _sockets.Concat(_clients.Select(client => client.Tcp)))
                {
                    socket.Dispose();
                }
            }
        }

        private static void Run(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        private void Accept(Socket listener)
        {
            while (!_disposed)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception)
                {
                    // The listener is closed by Dispose.
                    return;
                }

                var client = new Client { Tcp = socket };
                lock (_sync)
                {
                    _clients.Add(client);
                }

                Run(() => Serve(client));
            }
        }

        private void Serve(Client client)
        {
            try
            {
                using (var stream = new NetworkStream(client.Tcp, false))
                {
                    Message message;
                    while ((message = Message.Read(stream)) != null)
                    {
                        Action<Client, Message> handler;
                        if (_handlers.TryGetValue(message.Header.MessageType, out handler))
                        {
                            handler(client, message);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A connection that fails is dropped like one that ends.
            }

            lock (_sync)
            {
                _clients.Remove(client);
            }

            client.Tcp.Dispose();
            if (client.User != null && !_disposed)
            {
                SendToOthers(client, new UserDisconnectNotification { ClientID = client.User.ClientID });
            }
        }

        private void ReceiveDatagrams(Socket udp)
        {
            var buffer = new byte[65536];
            while (!_disposed)
            {
                try
                {
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    var data = buffer.AsSpan(0, udp.ReceiveFrom(buffer, ref remote)).ToArray();
                    var frame = Message.FromFrame(data);
                    if (frame != null && frame.Header.MessageType == Handshake.MessageType)
                    {
                        var client = Find(frame.Header.ClientID);
                        if (client != null)
                        {
                            client.Udp = udp;
                            client.EndPoint = remote;
                        }

                        udp.SendTo(Message.FromContract(0, new Handshake()).ToBytes(), remote);
                    }
                    else if (data.Length >= 12)
                    {
                        // RTP: bytes 8-11 are the SSRC, which is the sender's ClientID.
                        var sender = Find((int)data.ToUInt32BE(8));
                        foreach (var member in sender == null ? new List<Client>() : Members(sender))
                        {
                            if (member != sender && member.EndPoint != null)
                            {
                                member.Udp.SendTo(data, member.EndPoint);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A datagram that can't be read or passed on is dropped; Dispose ends the loop.
                }
            }
        }

        private void OnJoinSession(Client client, Message message)
        {
            var request = JoinSessionRequest.FromJson(message.Body);
            if (_authToken != null && request.AuthToken != _authToken)
            {
                Send(client, new JoinSessionResponse { Status = JoinSessionStatus.InvalidPass });
                return;
            }

            client.SessionID = request.SessionID;
            client.User = new SessionUser
            {
                ClientID = Interlocked.Increment(ref _lastClientId),
                UserID = request.UserID,
                DisplayName = request.DisplayName,
                AvatarUrl = request.AvatarUrl,
                InGameName = request.InGameName,
                InGameRegion = request.InGameRegion
            };
            Send(client, new JoinSessionResponse { Status = JoinSessionStatus.Success, ClientID = client.User.ClientID });
            SendToOthers(client, new UserJoinedNotification { User = client.User });
        }

        private void OnChatMessage(Client client, Message message)
        {
            var request = ChatMessageRequest.FromJson(message.Body);
            var success = !string.IsNullOrEmpty(request.Body);
            Send(client, new ChatMessageResponse { Success = success });
            if (success)
            {
                SendToOthers(client, new ChatMessageNotification { SenderID = client.User.ClientID, Body = request.Body });
            }
        }

        private void OnUpdateUser(Client client, Message message)
        {
            var request = UpdateUserRequest.FromJson(message.Body);
            client.User.DisplayName = request.DisplayName;
            client.User.AvatarUrl = request.AvatarUrl;
            client.User.InGameName = request.InGameName;
            client.User.InGameRegion = request.InGameRegion;
            SendToOthers(client, new UserUpdatedNotification { User = client.User });
        }

        /// <summary>
        /// The client leaves its session before the connection closes, so no disconnect notice
        /// follows.
        /// </summary>
        private void OnLeaveSession(Client client, Message message)
        {
            SendToOthers(client, new UserLeftNotification { ClientID = client.User.ClientID });
            client.User = null;
            client.Tcp.Shutdown(SocketShutdown.Both);
        }

        private Client Find(int clientId)
        {
            lock (_sync)
            {
                return _clients.FirstOrDefault(client => client.User != null && client.User.ClientID == clientId);
            }
        }

        private List<Client> Members(Client client)
        {
            lock (_sync)
            {
                return _clients.Where(member => member.User != null && member.SessionID == client.SessionID).ToList();
            }
        }

        private void SendToOthers<T>(Client client, Contract<T> contract) where T : Contract<T>, new()
        {
            foreach (var member in Members(client).Where(member => member != client))
            {
                Send(member, contract);
            }
        }

        private void SendToAll<T>(Contract<T> contract) where T : Contract<T>, new()
        {
            List<Client> clients;
            lock (_sync)
            {
                clients = _clients.ToList();
            }

            foreach (var client in clients)
            {
                Send(client, contract);
            }
        }

        private static void Send<T>(Client client, Contract<T> contract) where T : Contract<T>, new()
        {
            var data = Message.FromContract(0, contract).ToBytes();
            try
            {
                lock (client)
                {
                    client.Tcp.Send(data);
                }
            }
            catch (Exception)
            {
                // The connection is closing; its own reader removes it.
            }
        }

        private class Client
        {
            public Socket Tcp { get; set; }

            public string SessionID { get; set; }

            public SessionUser User { get; set; }

            public Socket Udp { get; set; }

            public EndPoint EndPoint { get; set; }
        }
    }
}
