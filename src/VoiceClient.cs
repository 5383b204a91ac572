/*
 * Connects to a voice server over the socket layer, joins a session, keeps the link alive with
 * periodic handshakes, and turns server contracts and raw RTP voice packets into events. Connect
 * builds one client per candidate port and calls TryConnect, which connects the socket, routes raw
 * packets to HandleUdpPacket, runs Join (a join request, then up to five handshakes) and, on
 * success, starts a background keep-alive thread. Framed messages arrive through
 * OnMessageReceived, go to the dispatcher registered for their message type, and each handler
 * raises the matching public event. Outgoing voice is wrapped by Transmit in a 12-byte RTP header
 * whose SSRC is the ClientID taken from the join response. Join and the handshake handlers share
 * two reset events guarded by _joinSync, and Dispose stops the keep-alive thread before disposing
 * the base socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Dratavo.Logging;
using Dratavo.SocketInterface;
using Dratavo.SocketMessages;
using Dratavo.Voice.Contracts;

namespace Dratavo.Voice.Client
{
    public class VoiceClient : ClientSocketInterface, IVoiceClient
    {
        #region Members

        private static readonly LogCategory Logger = new LogCategory("VoiceClient");

        /// <summary>
        /// Maps a contract message type to the dispatcher that decodes it and calls its handler;
        /// filled once in the constructor and read by OnMessageReceived.
        /// </summary>
        private readonly Dictionary<int, IContractDispatcher> _contractDispatchers = new Dictionary<int, IContractDispatcher>();

        //used for synchronizing code needed to support join and handshake responses
        private readonly object _joinSync = new object();

        /// <summary>
        /// Minimum gap between keep-alive handshakes sent by HandshakeThread once the session is
        /// up.
        /// </summary>
        private readonly TimeSpan _handshakeInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Last RTP sequence number handed out; read and advanced only by GetNextSequenceNumber, so
        /// the first packet gets 1.
        /// </summary>
        private uint _currentSequenceNumber;

        private Thread _handshakeThread;

        /// <summary>
        /// Time the last handshake went out; default(DateTime) means no handshake reply is
        /// outstanding, which is how OnHandshake knows whether it can compute Ping.
        /// </summary>
        private DateTime _lastHandshakeSent;

        /// <summary>
        /// Exists only while Join waits for the join response; OnJoinSession sets it, and Join's
        /// finally block clears it under _joinSync.
        /// </summary>
        private ManualResetEvent _joinResetEvent;

        /// <summary>
        /// Exists only while Join is handshaking; OnHandshake sets it when the state moves to
        /// Connected.
        /// </summary>
        private ManualResetEvent _handshakeResetEvent;

        /// <summary>
        /// Written by OnJoinSession and reset to null by Join before each request, so a null after
        /// the wait means no response arrived.
        /// </summary>
        private JoinSessionResponse _joinResponse;

        /// <summary>
        /// Volatile so the keep-alive thread sees the stop request written by Dispose on another
        /// thread.
        /// </summary>
        private volatile bool _stopHandshakeThread;

        #endregion

        /// <summary>
        /// Private, so instances are created only by the static Connect, one per port tried; the
        /// base socket targets the connection info's IP address with broadcast enabled.
        /// </summary>
        private VoiceClient(VoiceConnectionInfo connectionInfo, int port, bool loopbackEnabled, bool localLoopbackEnabled, string clientVersion)
            : base(connectionInfo.IPAddress, port, ClientSocketOptions.EnableBroadcast)
        {
            // Starts Disconnected; Join moves it through Joining, Connecting and Handshaking to
            // Connected.
            ConnectionState = ConnectionState.Disconnected;

            SessionID = connectionInfo.InstanceID;
            DisplayName = connectionInfo.DisplayName;
            AvatarUrl = connectionInfo.AvatarUrl;
            UserID = connectionInfo.UserID;
            InGameName = connectionInfo.InGameName;
            InGameRegion = connectionInfo.InGameRegion;
            LoopbackEnabled = loopbackEnabled;
            LocalLoopbackEnabled = localLoopbackEnabled;
            ClientVersion = clientVersion;
            AccessToken = connectionInfo.AccessToken;
            AuthToken = connectionInfo.AuthToken;
            CodecInfo = connectionInfo.CodecInfo;

            // Each registration keys on the contract's message type; registering two handlers for
            // the same type would make Dictionary.Add throw.
            AddContractDispatcher<JoinSessionResponse>(OnJoinSession);
            AddContractDispatcher<Handshake>(OnHandshake);
            AddContractDispatcher<UserLeftNotification>(OnUserLeft);
            AddContractDispatcher<UserJoinedNotification>(OnUserJoined);
            AddContractDispatcher<UserUpdatedNotification>(OnUserUpdated);
            AddContractDispatcher<TransmitNotification>(OnVoiceTransmission);
            AddContractDispatcher<TransmitStartNotification>(OnTransmitStart);
            AddContractDispatcher<TransmitEndNotification>(OnTransmitEnd);
            AddContractDispatcher<FailoverNotification>(OnFailover);
            AddContractDispatcher<ChatMessageResponse>(OnChatMessageResponse);
            AddContractDispatcher<ChatMessageNotification>(OnChatMessageNotification);
            AddContractDispatcher<GetUsersResponse>(OnGetUsersResponse);
            AddContractDispatcher<UserDisconnectNotification>(OnUserDisconnected);
            AddContractDispatcher<VoiceInstanceChangedNotification>(OnVoiceInstanceChanged);
            AddContractDispatcher<AddPendingUsersNotification>(OnAddPendingUsersNotification);
            AddContractDispatcher<RemovePendingUserNotification>(OnRemovePendingUsersNotification);

            // OnDisconnected needs the pre-disconnect ConnectionState to decide whether
            // DisconnectedSession fires.
            Disconnected += OnDisconnected;
            // All framed incoming messages reach the dispatchers through this subscription.
            MessageReceived += OnMessageReceived;
        }

        #region Events

        /// <summary>
        /// Raised only when a connection that reached Connected drops, not when a join or handshake
        /// attempt fails.
        /// </summary>
        public event EventHandler<SocketDisconnectEventArgs> DisconnectedSession;

        public event EventHandler<EventArgs<UserLeftNotification >> UserLeft;

        public event EventHandler<EventArgs<UserJoinedNotification>> UserJoined;

        public event EventHandler<EventArgs<UserUpdatedNotification>> UserUpdated;

        public event EventHandler<EventArgs<TransmitStartNotification>> UserStartTransmission;

        public event EventHandler<EventArgs<TransmitEndNotification>> UserEndTransmission;

        public event EventHandler<EventArgs<TransmitNotification>> VoiceTranmission;

        public event EventHandler<EventArgs<FailoverNotification>> Failover;

        public event EventHandler<EventArgs<ChatMessageNotification>> ChatMessageReceived;

        public event EventHandler<EventArgs<ChatMessageResponse>> ChatMessageResponse;

        public event EventHandler<EventArgs<GetUsersResponse>> UserListUpdated;

        /// <summary>
        /// Raised with the new round-trip time each time a handshake reply matches an outstanding
        /// handshake.
        /// </summary>
        public event EventHandler<EventArgs<TimeSpan>> PingUpdated;

        public event EventHandler<EventArgs<UserDisconnectNotification>> UserDisconnected;

        public event EventHandler<EventArgs<AddPendingUsersNotification>> AddPendingUsers;

        public event EventHandler<EventArgs<RemovePendingUserNotification>> RemovePendingUsers;

        public event EventHandler<EventArgs<VoiceInstanceChangedNotification>> VoiceInstanceChanged;

        #endregion

        /// <summary>
        /// The explicit IVoiceClient members below forward straight to the base socket's members of
        /// the same name.
        /// </summary>
        bool IVoiceClient.IsConnected
        {
            get { return base.IsConnected; }
        }

        int IVoiceClient.Port
        {
            get { return base.Port; }
        }

        void IVoiceClient.Disconnect(SocketDisconnectReason reason)
        {
            base.Disconnect(reason);
        }

        /// <summary>
        /// Subscribers through the interface attach to the base Disconnected event directly, so
        /// they also see disconnects during joining, unlike DisconnectedSession.
        /// </summary>
        event EventHandler<SocketDisconnectEventArgs> IVoiceClient.Disconnected
        {
            add { base.Disconnected += value; }
            remove { base.Disconnected -= value; }
        }

        #region Properties

        public bool LoopbackEnabled { get; private set; }

        public bool LocalLoopbackEnabled { get; private set; }

        public string SessionID { get; set; }

        public string DisplayName { get; set; }

        public string AvatarUrl { get; set; }

        public int? UserID { get; set; }

        public string InGameName { get; set; }
        
        public string InGameRegion { get; set; }

        public string ClientVersion { get; set; }

        public long? AccessToken { get; set; }

        public string AuthToken { get; set; }

        public CodecInfo CodecInfo { get; set; }

        /// <summary>
        /// Round-trip time of the latest matched handshake, measured by OnHandshake from the UtcNow
        /// stamps.
        /// </summary>
        public TimeSpan Ping { get; private set; }

        /// <summary>
        /// Advanced by Join and OnHandshake and reset to Disconnected by OnDisconnected; the
        /// handshake logic compares against it to know when the session is up.
        /// </summary>
        public ConnectionState ConnectionState { get; set; }

        #endregion

        /// <summary>
        /// Tries each port in order and returns the first client whose join did not end in
        /// ConnectionFailed or InvalidPass; the out parameter carries that client's join status. If
        /// every port fails, or the array is empty, a ping to the server is logged as a diagnostic
        /// and null is returned, with joinSessionResponse holding the last attempt's status
        /// (InvalidPass when no port was tried).
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2200:RethrowToPreserveStackDetails", Justification = "Throw from inner/out is fine as we want to preserve the contract status in EndConnect.")]
        public static VoiceClient Connect(int[] ports, VoiceConnectionInfo connectionInfo, bool loopbackEnabled, string clientVersion, out JoinSessionResponse joinSessionResponse, bool localLoopbackEnabled = false)
        {
            //fall back to invalid pass if we do not hit a response
            joinSessionResponse = new JoinSessionResponse { Status = JoinSessionStatus.InvalidPass };

            //Loop all the ports and attempt to connect on first good connection.
            foreach (var port in ports)
            {
                Logger.Info("Attempting voice server connection on port " + port);

                // A fresh client per port, since TryConnect disposes a client whose join fails.
                var dratavoVoiceClient = new VoiceClient(connectionInfo, port, loopbackEnabled, localLoopbackEnabled, clientVersion);

                joinSessionResponse = dratavoVoiceClient.TryConnect();

                //fail if we failed to connect or timed out
                if(joinSessionResponse.Status == JoinSessionStatus.ConnectionFailed || joinSessionResponse.Status == JoinSessionStatus.InvalidPass)
                {
                    Logger.Info("Attempt on port " + port + " failed");
                    continue;
                }

                //Otherwise, return our client.
                return dratavoVoiceClient;
            }

            // The ping runs only after every port failed and only feeds the log; its outcome and
            // any exception never change the null result.
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    const int pingTimeout = 500; //milliseconds
                    var pingOptions = new PingOptions { DontFragment = true };

                    // Create a small buffer of data to be transmitted.
                    var pingBytes = Encoding.ASCII.GetBytes("DratavoVoicePingTest");
                    // Waits at most 500 ms; DontFragment keeps the small payload in one
                    // unfragmented packet.
                    var pingReply = ping.Send(connectionInfo.IPAddress, pingTimeout, pingBytes, pingOptions);

                    if (pingReply != null)
                    {
                        Logger.Info("Ping test analysis of connectivity to " + connectionInfo.IPAddress, new
                        {
                            pingReply.Status,
                            pingReply.RoundtripTime
                        });
                    }
                    else
                    {
                        Logger.Warn("Ping test failed to return a reply.");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Ping test failed with an unhandled exception!");
            }

            return null;
        }

        /// <summary>
        /// Stamping the send time before sending lets OnHandshake measure the round trip even if
        /// the reply arrives quickly on another thread.
        /// </summary>
        private void SendHandshake()
        {
            _lastHandshakeSent = DateTime.UtcNow;
            SendPacket(new Handshake());
        }

        /// <summary>
        /// Handles handshake replies both during Join, where the first one completes the
        /// connection, and from the keep-alive thread afterwards.
        /// </summary>
        private void OnHandshake(ISocketInterface socket, Handshake handshake)
        {
            //If a handshake was sent out, calculate the Ping.
            //This will not be set unless a handshake was actually sent
            if (_lastHandshakeSent != default(DateTime))
            {
                // For example, a reply 45 ms after SendHandshake stamped the time gives Ping = 45
                // ms; clearing the stamp makes a second reply to the same handshake leave Ping
                // alone.
                Ping = DateTime.UtcNow - _lastHandshakeSent;
                _lastHandshakeSent = default(DateTime);

                var pingUpdate = PingUpdated;
                if (pingUpdate != null)
                {
                    pingUpdate(this, new EventArgs<TimeSpan>(Ping));
                }
            }

            //waiting for handshake response to become connected -- otherwise update our handshake reset handles
            if (ConnectionState == ConnectionState.Handshaking)
            {
                // The state is set before the event is signalled, because Join checks
                // ConnectionState rather than the wait's return value after waking.
                ConnectionState = ConnectionState.Connected;

                // Same lock Join's finally block takes when it clears the reset event fields.
                lock (_joinSync)
                {
                    if (_handshakeResetEvent != null)
                    {
                        _handshakeResetEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// This and the following handlers each wrap the decoded contract in EventArgs and raise
        /// the matching event with this client as sender; with no subscribers the contract is
        /// dropped.
        /// </summary>
        private void OnChatMessageNotification(ISocketInterface socket, ChatMessageNotification chatMessageNotification)
        {
            if (ChatMessageReceived != null)
            {
                ChatMessageReceived(this, new EventArgs<ChatMessageNotification>(chatMessageNotification));
            }
        }

        private void OnChatMessageResponse(ISocketInterface socket, ChatMessageResponse chatMessageResponse)
        {
            if (ChatMessageResponse != null)
            {
                ChatMessageResponse(this, new EventArgs<ChatMessageResponse>(chatMessageResponse));
            }
        }

        private void OnFailover(ISocketInterface socket, FailoverNotification failoverNotification)
        {
            Logger.Info("Received failover command from voice host. Failover to host '" + failoverNotification.HostName + "' with IP address '" + failoverNotification.IPAddress + "' and port '" + failoverNotification.Port + "'");

            if (Failover != null)
            {
                Failover(this, new EventArgs<FailoverNotification>(failoverNotification));
            }
        }

        private void OnTransmitStart(ISocketInterface socket, TransmitStartNotification notification)
        {
            if (UserStartTransmission != null)
            {
                UserStartTransmission(this, new EventArgs<TransmitStartNotification>(notification));
            }
        }

        private void OnTransmitEnd(ISocketInterface socket, TransmitEndNotification notification)
        {
            if (UserEndTransmission != null)
            {
                UserEndTransmission(this, new EventArgs<TransmitEndNotification>(notification));
            }
        }

        private void OnUserUpdated(ISocketInterface socket, UserUpdatedNotification userUpdatedNotification)
        {
            if (UserUpdated != null)
            {
                UserUpdated(this, new EventArgs<UserUpdatedNotification>(userUpdatedNotification));
            }
        }

        private void OnUserJoined(ISocketInterface socket, UserJoinedNotification userJoinedNotification)
        {
            if (UserJoined != null)
            {
                UserJoined(this, new EventArgs<UserJoinedNotification>(userJoinedNotification));
            }
        }

        /// <summary>
        /// Also called directly by HandleUdpPacket for raw RTP packets and by Transmit for local
        /// loopback, which passes a null socket.
        /// </summary>
        private void OnVoiceTransmission(ISocketInterface socket, TransmitNotification notification)
        {
            if (VoiceTranmission != null)
            {
                VoiceTranmission(this, new EventArgs<TransmitNotification>(notification));
            }
        }

        /// <summary>
        /// The response is stored before the event is set, so Join finds it in _joinResponse once
        /// WaitOne returns.
        /// </summary>
        private void OnJoinSession(ISocketInterface socket, JoinSessionResponse joinSessionResponse)
        {
            _joinResponse = joinSessionResponse;
            lock (_joinSync)
            {
                if (_joinResetEvent != null)
                {
                    _joinResetEvent.Set();
                }
            }
        }

        private void OnUserLeft(ISocketInterface socket, UserLeftNotification userLeftNotification)
        {
            if (UserLeft != null)
            {
                UserLeft(this, new EventArgs<UserLeftNotification>(userLeftNotification));
            }
        }

        private void OnUserDisconnected(object sender, UserDisconnectNotification notification)
        {
            if (UserDisconnected != null)
            {
                UserDisconnected(this, new EventArgs<UserDisconnectNotification>(notification));
            }
        }

        private void OnVoiceInstanceChanged(ISocketInterface socket, VoiceInstanceChangedNotification notification)
        {
            if (VoiceInstanceChanged != null)
            {
                VoiceInstanceChanged(this, new EventArgs<VoiceInstanceChangedNotification>(notification));
            }
        }

        private void OnGetUsersResponse(ISocketInterface socket, GetUsersResponse getUsersResponse)
        {
            if (UserListUpdated != null)
            {
                UserListUpdated(this, new EventArgs<GetUsersResponse>(getUsersResponse));
            }
        }

        private void OnAddPendingUsersNotification(ISocketInterface socket, AddPendingUsersNotification notification)
        {
            if (AddPendingUsers != null)
            {
                AddPendingUsers(this, new EventArgs<AddPendingUsersNotification>(notification));
            }
        }

        private void OnRemovePendingUsersNotification(ISocketInterface socket, RemovePendingUserNotification notification)
        {
            if (RemovePendingUsers != null)
            {
                RemovePendingUsers(this, new EventArgs<RemovePendingUserNotification>(notification));
            }
        }

        /// <summary>
        /// Public so callers can add handlers for further contract types, but a type already
        /// registered in the constructor makes the Add call throw.
        /// </summary>
        public void AddContractDispatcher<T>(Action<ISocketInterface, T> handler) where T : Contract<T>, new()
        {
            _contractDispatchers.Add(Contract<T>.MessageType, new ContractDispatcher<T>(handler));
        }

        /// <summary>
        /// Returns ConnectionFailed when the socket connect fails or an exception occurs; the
        /// finally block disposes the client for every non-Success result, including when the
        /// return inside the try is taken.
        /// </summary>
        public JoinSessionResponse TryConnect(int millisecondsTimeout = 2000)
        {
            var response = new JoinSessionResponse
            {
                Status = JoinSessionStatus.ConnectionFailed
            };

            try
            {
                //attempt to connect on the current port
                if (base.Connect(millisecondsTimeout))
                {
                    //configure our incoming data processor
                    IncomingDataChannelProcessor.HandlePacket = HandleUdpPacket;

                    //Send a join request
                    response = Join();

                    //if our join was a success, initiate our handshake thread.
                    if (response.Status == JoinSessionStatus.Success)
                    {
                        // Background thread, so it never keeps the process alive; it runs
                        // HandshakeThread until Dispose sets _stopHandshakeThread.
                        _handshakeThread = new Thread(HandshakeThread)
                        {
                            IsBackground = true,
                            Name = "VoiceClientHandshake"
                        };
                        _handshakeThread.Start();
                    }

                    return response;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Unhandled exception occurred while connecting to a voice server.");
            }
            finally
            {
                if (response.Status != JoinSessionStatus.Success)
                {
                    //dispose of the client as we failed to connect
                    Dispose();
                }
            }

            return response;
        }

        /// <summary>
        /// Decodes an RTP voice packet and raises the voice event; returns true only when a packet
        /// was decoded, and false for framed messages caught by MessageFilter or for any header
        /// that fails the checks below.
        /// </summary>
        private bool HandleUdpPacket(BaseSocketInterface socketInterface, byte[] incomingData)
        {
            // Framed voice-request and test messages share this path and are left out of RTP
            // decoding.
            if (MessageFilter(incomingData))
            {
                return false;
            }

            //Validate size
            if (incomingData.Length < 12)
            {
                //Not enough data in RTP packet
                return false;
            }

            //Get the first octet.
            byte firstOctet = incomingData[0];

            //Check the RTP version (2)
            if ((firstOctet & 0xC0) != 0x80)
            {
                //Unsupported RTP version
                return false;
            }

            //Get the second octet
            byte secondOctet = incomingData[1];

            //Check the payload type
            if ((secondOctet & 0x60) == 0x40)
            {
                //Unsupported payload type
                return false;
            }

            //Have xtension?
            const int headerSize = 12;
            bool hasPadding = ((firstOctet & 0x20) != 0);
            int padding = 0;
            if (hasPadding)
            {
                // The last byte of a padded packet holds the padding count, 0 to 255.
                padding = incomingData[incomingData.Length - 1];
            }
            bool hasExtension = ((firstOctet & 0x10) != 0);
            // Only the 4-byte extension header is counted here; its body length is added once that
            // header is known to be inside the buffer.
            int extensionBytes = (hasExtension ? 4 : 0);

            //Calculate the packet's header length
            //12 is the base header length -- the CSRC is the first value that has variable length
            int csrcCount = (firstOctet & 0x0F); //0x0F = 1111 = 15
            // For example, a first octet of 0x92 (version 2, extension, two CSRCs) gives 12 + 2*4
            // + 4 = 24 bytes before the extension body.
            int headerLength = headerSize + csrcCount * 4 + extensionBytes;

            //Validate remaining data
            if (headerLength > incomingData.Length)
            {
                Logger.Warn("Not enough data in RTP packet");
                return false;
            }

            //Have extension?  Add the extension's length to the header
            if (extensionBytes != 0)
            {
                //Length indicated in 32-bit words
                headerLength += incomingData.ToUInt16BE(headerLength - 2) * 4;
            }
            //Validate remaining data
            if (headerLength + padding > incomingData.Length)
            {
                Logger.Warn("Not enough data in RTP packet");
                return false;
            }

            //Bytes 2-3: Sequence number   
            ushort sequenceNumber = incomingData.ToUInt16BE(2);
            //Bytes 4-7: Timestamp
            var timestamp = incomingData.ToUInt32BE(4);
            //Bytes 8-11: SSRC

            //Determine the rest of the length
            var voiceDataLength = incomingData.Length - headerLength - padding;

            var voiceData = new byte[voiceDataLength];
            incomingData.BlockCopy(headerLength, voiceData, 0, voiceData.Length);

            OnVoiceTransmission(socketInterface,
                new TransmitNotification
                    {
                        SenderID = (int)incomingData.ToUInt32BE(8),
                        SequenceNumber = sequenceNumber,
                        Timestamp = timestamp,
                        VoiceDataLength = voiceData.Length,
                        VoiceData = voiceData
                    });

            return true;
        }

        /// <summary>
        /// Returns true only for a packet that is exactly one framed message of a type handled
        /// elsewhere; anything else returns false and is parsed as RTP.
        /// </summary>
        private bool MessageFilter(byte[] incomingData)
        {
            //For messages we want to filter, compile into a larger or single message
            if (incomingData.Length < Message.HeaderSize)
            {
                return false;
            }

            //2 ints - size and messagetype - 8 bytes - 1 bool - 1 byte = 13 bytes
            int serializedContractSize = incomingData.ToInt32LE(4);
            // The size field at offset 4 must account for every byte after the header, so partial
            // or concatenated frames fall through to RTP parsing.
            if (serializedContractSize < 0 || Message.HeaderSize + serializedContractSize != incomingData.Length)
            {
                return false;
            }

            int messageType = incomingData.ToInt32LE(8);
            bool isSerialized = incomingData.ToBooleanLE(12);
            if (messageType == Handshake.MessageType && isSerialized == Handshake.IsSerialized)
            {
                // A handshake-type frame with a 2-byte body is ignored; handshake frames of any
                // other size return false below.
                if (serializedContractSize == 2)
                {
                    //if its not a handshake and it has 2 bytes, its a TestContract and we can just ignore
                    return true;
                }
            }
            else if (messageType == TransmitRequest.MessageType && isSerialized == TransmitRequest.IsSerialized)
            {
                int voiceDataLength = incomingData.ToInt32LE(18);
                // The voice length at offset 18 ends at byte 22, so the frame must be exactly
                // those 22 bytes plus the voice bytes.
                if (voiceDataLength < 0 || 22 + voiceDataLength != incomingData.Length)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the join request, waits up to 2 s for the reply, then sends up to five handshakes
        /// with a 1 s wait each, so a full failure takes about 7 s. Returns the server's response
        /// on success or rejection, and ConnectionFailed on a join or handshake timeout.
        /// </summary>
        private JoinSessionResponse Join()
        {
            ConnectionState = ConnectionState.Joining;

            //Set this null so we know whether or not we timeout
            _joinResponse = null;

            //Construct
            var request = new JoinSessionRequest
                              {
                                  SessionID = SessionID, 
                                  DisplayName = DisplayName, 
                                  AvatarUrl = AvatarUrl,
                                  UserID = UserID,
                                  InGameName = InGameName,
                                  InGameRegion = InGameRegion,
                                  ClientVersion = ClientVersion,
                                  AuthToken = AuthToken,
                                  AccessToken = AccessToken,
                                  CodecInfo = CodecInfo,
                                  WebRTCType = MultiStreamType.None
                              };

            try
            {
                //Wait up to 2s
                using (_joinResetEvent = new ManualResetEvent(false))
                {
                    //Asynchronously send the request
                    ConnectionState = ConnectionState.Connecting;
                    Logger.Info("Sending join session request...", new
                    {
                        request.SessionID,
                        request.DisplayName,
                        request.AvatarUrl,
                        request.ClientVersion,
                        request.InGameName,
                        request.InGameRegion
                    });

                    SendContract(request);

                    //wait for the response to set our response event
                    //otherwise timeout
                    _joinResetEvent.WaitOne(2000);
                }

                //check to see if our response is null -- this means we timed out
                if (_joinResponse == null)
                {
                    Logger.Warn("Join session request timed out.");
                    return new JoinSessionResponse
                    {
                        Status = JoinSessionStatus.ConnectionFailed
                    };
                }

                // A server rejection is passed back unchanged so Connect can tell InvalidPass from
                // other statuses.
                if (_joinResponse.Status != JoinSessionStatus.Success)
                {
                    Logger.Warn("Join session request failed.", new
                    {
                        _joinResponse.Status
                    });

                    return _joinResponse;
                }

                //set our ClientID from the response
                ClientID = _joinResponse.ClientID;

                ConnectionState = ConnectionState.Handshaking;
                using (_handshakeResetEvent = new ManualResetEvent(false))
                {
                    //Attempt the handshake no more than 5 times
                    for (int i = 0; i < 5; i++)
                    {
                        //turn off the reset for the next iteration
                        _handshakeResetEvent.Reset();

                        Logger.Info("Sending handshake packet...", new
                        {
                            NumAttempt = i + 1
                        });

                        SendHandshake();
                        if (i == 0)
                        {
                            // Started only after the first handshake, so this happens once per
                            // Join and only after the RTP handler was installed in TryConnect.
                            IncomingDataChannelProcessor.Start();
                        }

                        //wait for the result to be returned -- timeout at 1s
                        _handshakeResetEvent.WaitOne(1000);

                        //if we're connected, kill the handshake
                        if (ConnectionState == ConnectionState.Connected)
                        {
                            break;
                        }
                    }
                }

                //status has update to complete if we received a response.
                //otherwise it has failed and we need to kill the attmept
                //this does not actually check if the handshake resetevent timed out...
                if (ConnectionState != ConnectionState.Connected)
                {
                    Logger.Warn("Handshake timed out!");
                    return new JoinSessionResponse
                    {
                        Status = JoinSessionStatus.ConnectionFailed
                    };
                }

                return _joinResponse;
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            finally
            {
                // Cleared under the lock so OnJoinSession and OnHandshake stop signalling these
                // events once Join is done with them.
                lock (_joinSync)
                {
                    _joinResetEvent = null;
                    _handshakeResetEvent = null;
                }
            }

            return _joinResponse ?? new JoinSessionResponse { Status = JoinSessionStatus.ConnectionFailed };
        }


        public void StartTransmit()
        {
            SendContract(new TransmitStartRequest());
        }

        public void EndTransmit()
        {
            SendContract(new TransmitEndRequest());
        }

        public void UpdateUser(string displayName, string avatarUrl, string ingameName, string ingameRegion)
        {
            var updateUserRequest = new UpdateUserRequest
                {
                    DisplayName = displayName,
                    AvatarUrl = avatarUrl,
                    InGameName = ingameName,
                    InGameRegion = ingameRegion
                };
            SendContract(updateUserRequest);
        }

        /// <summary>
        /// Sequence numbers run from 1 to 4294966295, which is 1000 below uint.MaxValue; the call
        /// after that value returns 1, and 0 is never returned.
        /// </summary>
        private uint GetNextSequenceNumber()
        {
            uint currentSequence = ++_currentSequenceNumber;

            //we cannot use greater sequences that (MAX_UINT - {NumBufferedFrames -> 100}) otherwise our server will explode.
            if (_currentSequenceNumber > 4294966295)
            {
                currentSequence = _currentSequenceNumber = 1;
            }

            return currentSequence;
        }

        /// <summary>
        /// Wraps one encoded voice frame in a 12-byte RTP header and sends it raw; with
        /// LocalLoopbackEnabled the frame is also raised locally as if received.
        /// </summary>
        public void Transmit(byte[] data)
        {
            //Get our next sequence number
            var sequenceNumber = GetNextSequenceNumber();
            
            //Create a processed packet
            //Header is 12 bytes
            var packet = new byte[data.Length + 12];

            //This is a basic UDP packet without padding, source CSRC(s), or extensions.

            //Calculate the timestamp increment value
            var timestampIncrement = CodecInfo.SampleRate * CodecInfo.PacketMilliseconds / 1000;

            //RTP Data
            //v=2, p=0, x=0, cc=0, payload=111
            packet[0] = 128;
            // Payload type 111 with the marker bit clear.
            packet[1] = 111;

            //Set the sequence bytes
            packet.SetBytesBE((ushort)(sequenceNumber & 65535), 2);

            //Configure timestamp
            packet.SetBytesBE((uint)(sequenceNumber * timestampIncrement), 4);

            //Configure our SSRC as our clientid
            packet.SetBytesBE((uint)ClientID, 8);

            //copy our packet array
            Buffer.BlockCopy(data, 0, packet, 12, data.Length);

            //Broadcast it
            SendPacket(Message.FromRawOutgoing(packet));

            //if loopback is enabled, invoke for ourselves.
            //We need to invoke due to 100% RX packet loss with a loopback adapter.
            if (LocalLoopbackEnabled)
            {
                // The looped-back notification uses sender ID 1 and timestamp 0 and carries the
                // caller's data array as the voice data.
                var notification = new TransmitNotification();
                notification.SenderID = 1;
                notification.SequenceNumber = sequenceNumber;
                notification.Timestamp = 0;
                notification.VoiceData = data;
                notification.VoiceDataLength = data.Length;
                OnVoiceTransmission(null, notification);
            }
        }

        /// <summary>
        /// Messages arriving while the base socket reports not connected, or with no registered
        /// dispatcher, are dropped.
        /// </summary>
        private void OnMessageReceived(object sender, MessageEventArgs messageEventArgs)
        {
            if (IsConnected)
            {
                IContractDispatcher contractDispatcher;
                if(_contractDispatchers.TryGetValue(messageEventArgs.Message.Header.MessageType, out contractDispatcher))
                {
                    contractDispatcher.Dispatch(this, messageEventArgs.Message);
                }
            }
        }

        public void SendChatMessage(string body)
        {
            SendContract(new ChatMessageRequest { Body = body });
        }

        public void GetUserList()
        {
            SendContract(new GetUsersRequest());
        }

        public void LeaveSession()
        {
            SendContract(new LeaveSessionRequest());
        }

        /// <summary>
        /// Checks the state before overwriting it, so only a drop from Connected raises
        /// DisconnectedSession.
        /// </summary>
        private void OnDisconnected(object sender, SocketDisconnectEventArgs e)
        {
            if (ConnectionState == ConnectionState.Connected && DisconnectedSession != null)
            {
                DisconnectedSession(this, e);
            }

            ConnectionState = ConnectionState.Disconnected;
        }

        #region Destructor

        /// <summary>
        /// Returns at once when _isDisposing is set. Otherwise asks the keep-alive thread to stop
        /// and waits 200 ms, two of its 100 ms sleeps, before aborting it, then disposes the base
        /// socket; failures are logged, not thrown.
        /// </summary>
        public override void Dispose()
        {
            if (_isDisposing)
            {
                return;
            }

            try
            {
                //attempt to kill our handshake thread if it is still alive
                if (_handshakeThread != null)
                {
                    try
                    {
                        _stopHandshakeThread = true;
                        if (!_handshakeThread.Join(200))
                        {
                            Logger.Warn("Handshake thread failed to exit cleanly, aborting...");
                            // Thread.Abort is not supported on .NET Core and later and throws
                            // there; the surrounding catch logs that and disposal continues.
                            _handshakeThread.Abort();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Failed to abort handshake thread!");
                    }
                }

                base.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to cleanly dispose DratavoVoiceClient!");
            }
        }

        #endregion

        #region HandshakeThread
        [DebuggerStepThrough]
        private void HandshakeThread()
        {
            // Starting 5 seconds back means the first keep-alive goes out after about 5 s, not
            // the full 10 s interval.
            DateTime lastHandshake = DateTime.UtcNow.AddSeconds(-5);
            while (!_stopHandshakeThread)
            {
                try
                {
                    //we don't need to be precise all the time, and there's no need to
                    // audit after each handshake is sent.  Using a coarse sleep ensures
                    // that the handshake thread requires negligible CPU.
                    Thread.Sleep(100);
                    
                    //If it has been less than our interval since lasthandshake, ignore it.
                    if (DateTime.UtcNow - lastHandshake < _handshakeInterval)
                    {
                        continue;
                    }

                    //Ignore the handshake if we are not connected..
                    if (!IsConnected)
                    {
                        continue;
                    }

                    //otherwise, update our counter and send a handshake
                    lastHandshake = DateTime.UtcNow;
                    DoHandshake();
                }
                catch (ThreadAbortException)
                {
                    //If we abort, we do it on purpose and we should ignore this exception
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "[VoiceClient] Handshake thread error");
                }
            }
        }

        /// <summary>
        /// Sends a timed handshake, which updates Ping when answered, plus a one-byte test
        /// contract; any send failure disconnects with FailedHandshake, which reaches
        /// OnDisconnected through the Disconnected event.
        /// </summary>
        private void DoHandshake()
        {
            try
            {
                //We need to wait for heartbeat responses in our handhsake sender
                SendHandshake();

                //A small test contract keeps data flowing across the TCP stream.
                SendContract(new TestContract { Message = new byte[1] });
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to send handshake! Disconnecting...");
                base.Disconnect(SocketDisconnectReason.FailedHandshake);
            }
        }
        #endregion
    }
}
