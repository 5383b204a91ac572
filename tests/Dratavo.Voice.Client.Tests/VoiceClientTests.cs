/*
 * Integration tests that drive VoiceClient against a live VoiceServer over loopback TCP and UDP,
 * covering joins, keepalive ping, chat, presence, voice relay, server console commands and RTP
 * parsing. Join connects a client, asserts a successful join and records the client for Dispose.
 * Next turns the first raising of a client event into a Task through a TaskCompletionSource, and
 * Received waits on that Task with a timeout. Each test subscribes with Next before it triggers
 * the action, so a reply that arrives quickly is not missed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dratavo.SocketInterface;
using Dratavo.SocketMessages;
using Dratavo.Voice.Contracts;
using Dratavo.Voice.Server;
using Xunit;

namespace Dratavo.Voice.Client.Tests
{
    /// <summary>
    /// Each test runs VoiceClient against the stand-in voice server on a free loopback port.
    /// </summary>
    public sealed class VoiceClientTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// server and client list.
        /// </summary>
        private readonly VoiceServer _server = new VoiceServer();

        /// <summary>
        /// Tracking clients here lets Dispose tear them down even when an assertion fails halfway
        /// through a test.
        /// </summary>
        private readonly List<VoiceClient> _clients = new List<VoiceClient>();

        public VoiceClientTests()
        {
            // Port 0 lets the operating system pick the port; tests read the real one back from
            // _server.Ports.
            _server.Start(new[] { 0 });
        }

        public void Dispose()
        {
            // Some tests already dispose their clients (bob, carol), so VoiceClient.Dispose must
            // tolerate a second call here.
            _clients.ForEach(client => client.Dispose());
            _server.Dispose();
        }

        [Fact]
        public void ConnectTriesThePortsInOrderAndTheFirstThatJoinsWins()
        {
            // The first port came from FreePort and has no listener, so Connect has to move on to
            // the server's port; alice.Port equal to that port shows the order was kept.
            var alice = Join("alice", FreePort(), _server.Ports[0]);
            // With no ports given, Join passes every server port.
            var bob = Join("bob");

            Assert.Equal(_server.Ports[0], alice.Port);
            Assert.Equal(ConnectionState.Connected, alice.ConnectionState);
            Assert.NotEqual(alice.ClientID, bob.ClientID);
        }

        [Fact]
        public void ConnectReturnsNullWithTheStatusWhenNoPortJoins()
        {
            // A server built with a password rejects the token "wrong" with InvalidPass instead of
            // a connection failure.
            using (var authServer = new VoiceServer("secret"))
            {
                authServer.Start(new[] { 0 });
                Assert.Equal(JoinSessionStatus.InvalidPass, FailedConnect(authServer.Ports[0], "wrong"));
            }

            // No listener is bound to the freed port, so the TCP connect itself fails.
            Assert.Equal(JoinSessionStatus.ConnectionFailed, FailedConnect(FreePort(), null));

            // A server that takes the connection but never answers the join times out.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener's backlog completes the TCP handshake without Accept ever being called,
            // so only the join reply is missing.
            silent.Start();
            try
            {
                Assert.Equal(JoinSessionStatus.ConnectionFailed, FailedConnect(((IPEndPoint)silent.LocalEndpoint).Port, null));
            }
            finally
            {
                // Stopping in finally releases the port even when the assertion throws.
                silent.Stop();
            }
        }

        [Fact]
        public void KeepAliveUpdatesThePingAfterAboutFiveSeconds()
        {
            var alice = Join("alice");
            var stopwatch = Stopwatch.StartNew();
            // The wait is raised to 8000 ms because the default 5000 ms would end right about when
            // the first ping is expected.
            var ping = Received(Next<TimeSpan>(handler => alice.PingUpdated += handler), 8000);

            // The 4 to 8 second window brackets a keepalive of about five seconds, with slack for
            // scheduling.
            Assert.InRange(stopwatch.Elapsed.TotalSeconds, 4, 8);
            Assert.InRange(ping, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            Assert.Equal(ping, alice.Ping);
        }

        [Fact]
        public void ChatIsAnsweredToTheSenderAndPassedToTheOthers()
        {
            var alice = Join("alice");
            var bob = Join("bob");
            var response = Next<ChatMessageResponse>(handler => alice.ChatMessageResponse += handler);
            var notification = Next<ChatMessageNotification>(handler => bob.ChatMessageReceived += handler);

            alice.SendChatMessage("hello");

            Assert.True(Received(response).Success);
            var chat = Received(notification);
            Assert.Equal("hello", chat.Body);
            Assert.Equal(alice.ClientID, chat.SenderID);
        }

        [Fact]
        public void GetUserListListsTheSession()
        {
            var alice = Join("alice");
            Join("bob");
            var users = Next<GetUsersResponse>(handler => alice.UserListUpdated += handler);

            alice.GetUserList();

            // Names are sorted because the test does not rely on the order in which the server
            // lists users.
            Assert.Equal(new[] { "alice", "bob" }, Received(users).Users.Select(user => user.DisplayName).OrderBy(name => name));
        }

        [Fact]
        public void UpdateUserReachesTheOthers()
        {
            var alice = Join("alice");
            var bob = Join("bob");
            var updated = Next<UserUpdatedNotification>(handler => bob.UserUpdated += handler);

            alice.UpdateUser("alicia", "avatar", "ali", "eu");

            var user = Received(updated).User;
            Assert.Equal(alice.ClientID, user.ClientID);
            Assert.Equal(new[] { "alicia", "avatar", "ali", "eu" }, new[] { user.DisplayName, user.AvatarUrl, user.InGameName, user.InGameRegion });
        }

        [Fact]
        public void TalkStartAndEndReachTheOthers()
        {
            var alice = Join("alice");
            var bob = Join("bob");
            var start = Next<TransmitStartNotification>(handler => bob.UserStartTransmission += handler);
            var end = Next<TransmitEndNotification>(handler => bob.UserEndTransmission += handler);

            alice.StartTransmit();
            // Both messages are sent back to back, and each notification is awaited on its own
            // Task.
            alice.EndTransmit();

            Assert.Equal(alice.ClientID, Received(start).ClientID);
            Assert.Equal(alice.ClientID, Received(end).ClientID);
        }

        [Fact]
        public void VoiceReachesTheOthersAndTheSenderWithLocalLoopback()
        {
            // The true argument turns on local loopback, so alice also receives her own voice.
            var alice = Join("alice", true);
            var bob = Join("bob");
            var relayed = Next<TransmitNotification>(handler => bob.VoiceTranmission += handler);
            var looped = Next<TransmitNotification>(handler => alice.VoiceTranmission += handler);

            alice.Transmit(new byte[] { 1, 2, 3 });

            var voice = Received(relayed);
            Assert.Equal(new byte[] { 1, 2, 3 }, voice.VoiceData);
            Assert.Equal(alice.ClientID, voice.SenderID);
            // This is the first packet alice sends, so the sequence number is expected to be 1.
            Assert.Equal(1u, voice.SequenceNumber);
            // 960 equals 48000 Hz × 20 ms / 1000, the samples in one packet for the codec info
            // that Info sets.
            Assert.Equal(960u, voice.Timestamp);
            var loopedVoice = Received(looped);
            Assert.Equal(1, loopedVoice.SenderID);
            Assert.Equal(new byte[] { 1, 2, 3 }, loopedVoice.VoiceData);
        }

        [Fact]
        public void PresenceShowsJoinLeaveAndDrop()
        {
            var alice = Join("alice");
            // The subscription comes before bob joins, so alice's UserJoined for bob cannot be
            // missed.
            var joined = Next<UserJoinedNotification>(handler => alice.UserJoined += handler);
            var bob = Join("bob");
            Assert.Equal(bob.ClientID, Received(joined).User.ClientID);

            var left = Next<UserLeftNotification>(handler => alice.UserLeft += handler);
            // Leaving the session on purpose raises UserLeft, while the Dispose below without
            // leaving raises UserDisconnected instead.
            bob.LeaveSession();
            Assert.Equal(bob.ClientID, Received(left).ClientID);

            var dropped = Next<UserDisconnectNotification>(handler => alice.UserDisconnected += handler);
            var carol = Join("carol");
            carol.Dispose();
            Assert.Equal(carol.ClientID, Received(dropped).ClientID);
        }

        [Fact]
        public void ServerNoticesRaiseTheirEvents()
        {
            var alice = Join("alice");
            var failover = Next<FailoverNotification>(handler => alice.Failover += handler);
            var instance = Next<VoiceInstanceChangedNotification>(handler => alice.VoiceInstanceChanged += handler);
            var added = Next<AddPendingUsersNotification>(handler => alice.AddPendingUsers += handler);
            var removed = Next<RemovePendingUserNotification>(handler => alice.RemovePendingUsers += handler);

            // Command returns true when the server accepts the text command, and each command is
            // expected to raise the matching event on alice.
            Assert.True(_server.Command("failover backup 127.0.0.2 4000"));
            Assert.True(_server.Command("instance room2"));
            Assert.True(_server.Command("pending add 7 8"));
            Assert.True(_server.Command("pending remove 7"));

            var failoverNotice = Received(failover);
            // Packing all three fields into object arrays lets one assertion compare the strings
            // and the int port together.
            Assert.Equal(new object[] { "backup", "127.0.0.2", 4000 }, new object[] { failoverNotice.HostName, failoverNotice.IPAddress, failoverNotice.Port });
            Assert.Equal("room2", Received(instance).InstanceID);
            Assert.Equal(new[] { 7, 8 }, Received(added).UserIDs);
            Assert.Equal(7, Received(removed).UserID);
        }

        [Fact]
        public void DisconnectedSessionIsRaisedWhenTheConnectionEndsOrTheClientIsDisposed()
        {
            var alice = Join("alice");
            var bob = Join("bob");
            // This overload exists because DisconnectedSession supplies SocketDisconnectEventArgs
            // rather than an EventArgs<T> wrapper.
            var ended = Next(alice);
            var disposed = Next(bob);

            alice.LeaveSession();
            bob.Dispose();

            // Alice's own LeaveSession is reported as ConnectionLost, while bob's Dispose is
            // reported as Disposed.
            Assert.Equal(SocketDisconnectReason.ConnectionLost, Received(ended).Reason);
            Assert.Equal(SocketDisconnectReason.Disposed, Received(disposed).Reason);
            Assert.False(bob.IsConnected);
            Assert.Equal(ConnectionState.Disconnected, bob.ConnectionState);
        }

        [Fact]
        public void AddContractDispatcherRefusesASecondRegistrationOfOneContract()
        {
            var alice = Join("alice");

            // A client that has already joined is expected to hold a Handshake dispatcher, so
            // registering another one throws.
            Assert.Throws<ArgumentException>(() => alice.AddContractDispatcher<Handshake>((socket, handshake) => { }));
        }

        [Fact]
        public void RtpParsingDropsBadPacketsAndStripsPaddingCsrcsAndExtensions()
        {
            var alice = Join("alice");
            var bob = Join("bob");
            // A BlockingCollection replaces Next here because two notifications are expected, in
            // the order they were sent.
            var received = new BlockingCollection<TransmitNotification>();
            bob.VoiceTranmission += (sender, e) => received.Add(e.Value);

            using (var udp = new UdpClient())
            {
                // Raw UDP packets go straight to the server, bypassing VoiceClient; the SSRC field
                // carries alice's ClientID so the server relays them as hers.
                udp.Connect(IPAddress.Loopback, _server.Ports[0]);
                // Byte 0 holds the version in its top two bits (0x80 is version 2), the padding
                // flag 0x20, the extension flag 0x10 and the CSRC count in the low four bits; byte
                // 1 is the payload type. Only the last two packets are valid. In 0xA0 with 4,5,0,2
                // the final byte 2 strips two bytes, leaving 4,5. In 0x92, two CSRCs (8 bytes) and
                // the 0xBEDE header with length one word (4 bytes) are skipped, leaving 6,7.
                var packets = new[]
                {
                    Rtp(alice.ClientID, 0x40, 111, 1), // RTP version 1
                    Rtp(alice.ClientID, 0x80, 200, 1), // RTCP sender report
                    Rtp(alice.ClientID, 0x8F, 111, 1, 2, 3), // 15 CSRCs announced, too short for them
                    Rtp(alice.ClientID, 0xA0, 111, 1, 9), // padding of 9 bytes, more than there is
                    Rtp(alice.ClientID, 0xA0, 111, 4, 5, 0, 2), // padding of 2 bytes
                    Rtp(alice.ClientID, 0x92, 111, 0, 0, 0, 1, 0, 0, 0, 2, 0xBE, 0xDE, 0, 1, 9, 9, 9, 9, 6, 7) // 2 CSRCs, extension of one word
                };
                foreach (var packet in packets)
                {
                    udp.Send(packet, packet.Length);
                }

                TransmitNotification first, second;
                // Each take waits up to five seconds, and an invalid packet that got relayed would
                // arrive here in place of the expected one.
                Assert.True(received.TryTake(out first, 5000));
                Assert.True(received.TryTake(out second, 5000));
                Assert.Equal(new byte[] { 4, 5 }, first.VoiceData);
                Assert.Equal(alice.ClientID, first.SenderID);
                Assert.Equal(new byte[] { 6, 7 }, second.VoiceData);
                // The reported length should match the payload left after the CSRCs and the
                // extension are stripped.
                Assert.Equal(2, second.VoiceDataLength);
            }
        }

        private VoiceClient Join(string name, params int[] ports)
        {
            return Join(name, false, ports);
        }

        private VoiceClient Join(string name, bool localLoopback, params int[] ports)
        {
            JoinSessionResponse response;
            // An empty ports array falls back to every port the server listens on.
            var client = VoiceClient.Connect(ports.Length == 0 ? _server.Ports.ToArray() : ports, Info(name, null), false, "test", out response, localLoopback);
            // A failed join fails the test here, before the client is added to _clients.
            Assert.Equal(JoinSessionStatus.Success, response.Status);
            _clients.Add(client);
            return client;
        }

        private static JoinSessionStatus FailedConnect(int port, string authToken)
        {
            JoinSessionResponse response;
            // On failure Connect returns null but still fills in the response, whose Status
            // reports the reason.
            Assert.Null(VoiceClient.Connect(new[] { port }, Info("eve", authToken), false, "test", out response));
            return response.Status;
        }

        private static VoiceConnectionInfo Info(string name, string authToken)
        {
            return new VoiceConnectionInfo
            {
                IPAddress = "127.0.0.1",
                InstanceID = "room",
                DisplayName = name,
                AuthToken = authToken,
                CodecInfo = new CodecInfo { SampleRate = 48000, PacketMilliseconds = 20 }
            };
        }

        /// <summary>
        /// The port is bound and released at once, so it is very likely unused afterwards and
        /// connecting to it is refused.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static byte[] Rtp(int ssrc, byte first, byte second, params byte[] rest)
        {
            // RTP has a 12-byte fixed header; the sequence number and timestamp in bytes 2 to 7
            // stay zero, and the SSRC is written big-endian at offset 8.
            var packet = new byte[12 + rest.Length];
            packet[0] = first;
            packet[1] = second;
            packet.SetBytesBE((uint)ssrc, 8);
            rest.CopyTo(packet, 12);
            return packet;
        }

        private static Task<T> Next<T>(Action<EventHandler<EventArgs<T>>> subscribe)
        {
            var next = new TaskCompletionSource<T>();
            // TrySetResult keeps only the first value and ignores later raisings; the handler
            // stays subscribed for the lifetime of the client.
            subscribe((sender, e) => next.TrySetResult(e.Value));
            return next.Task;
        }

        private static Task<SocketDisconnectEventArgs> Next(VoiceClient client)
        {
            var next = new TaskCompletionSource<SocketDisconnectEventArgs>();
            client.DisconnectedSession += (sender, e) => next.TrySetResult(e);
            return next.Task;
        }

        private static T Received<T>(Task<T> task, int millisecondsTimeout = 5000)
        {
            // When the wait times out, the message names the type that never arrived.
            Assert.True(task.Wait(millisecondsTimeout), "no " + typeof(T).Name + " arrived");
            // GetAwaiter().GetResult() rethrows a faulted task's exception directly instead of
            // wrapping it in an AggregateException.
            return task.GetAwaiter().GetResult();
        }
    }
}
