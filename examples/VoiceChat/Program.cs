/*
 * Joins one voice session using settings from the command line, prints each event the client
 * raises, and turns lines of standard input into commands until input ends or /quit is read.
 * Handlers are attached only once the join has returned a client. That client is disposed when the
 * input loop ends.
 */
using System;
using System.Linq;
using System.Text;
using Dratavo.Voice.Client;
using Dratavo.Voice.Contracts;

namespace Dratavo.Voice.Examples
{
    /// <summary>
    /// VoiceChat HOST PORT[,PORT...] SESSION NAME [--auth TOKEN] [--loopback]
    /// Joins a voice session, prints each event, and reads commands: /users, /name NAME,
    /// /talk TEXT, /leave, /quit; any other line is sent as chat.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // IndexOf gives -1 when --auth is absent, so the token stays null; otherwise the token
            // is the word right after the flag.
            var authIndex = Array.IndexOf(args, "--auth");
            // The first four arguments are positional: host address, port list, session and
            // display name.
            var connectionInfo = new VoiceConnectionInfo
            {
                IPAddress = args[0],
                InstanceID = args[2],
                DisplayName = args[3],
                AuthToken = authIndex < 0 ? null : args[authIndex + 1],
                CodecInfo = new CodecInfo { SampleRate = 48000, PacketMilliseconds = 20 }
            };
            // A comma list such as "5000,5001" becomes [5000, 5001]; a part that is not a number
            // throws FormatException.
            var ports = args[1].Split(',').Select(int.Parse).ToArray();

            JoinSessionResponse response;
            var client = VoiceClient.Connect(ports, connectionInfo, false, "1.0", out response, args.Contains("--loopback"));
            // The status is printed before the null check, so a join that returns no client still
            // reports it.
            Console.WriteLine("Join: " + response.Status);
            if (client == null)
            {
                // Exit code 1 means the join gave no client; end of input or /quit returns 0.
                return 1;
            }

            Console.WriteLine("Joined on port " + client.Port + " as client " + client.ClientID);
            // Events raised during Connect come before these handlers exist and are not printed.
            client.DisconnectedSession += (sender, e) => Console.WriteLine("Disconnected: " + e.Reason);
            client.PingUpdated += (sender, e) => Console.WriteLine("Ping: " + e.Value.TotalMilliseconds + " ms");
            client.ChatMessageResponse += (sender, e) => Console.WriteLine("Chat sent: " + e.Value.Success);
            client.ChatMessageReceived += (sender, e) => Console.WriteLine("Chat from " + e.Value.SenderID + ": " + e.Value.Body);
            client.UserListUpdated += (sender, e) => Console.WriteLine("Users: " + string.Join(", ", e.Value.Users.Select(user => user.ClientID + " " + user.DisplayName)));
            client.UserJoined += (sender, e) => Console.WriteLine("Joined: " + e.Value.User.ClientID + " " + e.Value.User.DisplayName);
            client.UserUpdated += (sender, e) => Console.WriteLine("Updated: " + e.Value.User.ClientID + " " + e.Value.User.DisplayName);
            client.UserLeft += (sender, e) => Console.WriteLine("Left: " + e.Value.ClientID);
            client.UserDisconnected += (sender, e) => Console.WriteLine("Dropped: " + e.Value.ClientID);
            client.UserStartTransmission += (sender, e) => Console.WriteLine("Talk start: " + e.Value.ClientID);
            client.UserEndTransmission += (sender, e) => Console.WriteLine("Talk end: " + e.Value.ClientID);
            // The payload is decoded as UTF-8 because /talk below sends text as its voice data.
            client.VoiceTranmission += (sender, e) => Console.WriteLine("Voice from " + e.Value.SenderID + ": " + e.Value.VoiceDataLength + " bytes, " + Encoding.UTF8.GetString(e.Value.VoiceData));
            client.Failover += (sender, e) => Console.WriteLine("Failover: " + e.Value.HostName + " " + e.Value.IPAddress + " " + e.Value.Port);
            client.VoiceInstanceChanged += (sender, e) => Console.WriteLine("Instance: " + e.Value.InstanceID);
            client.AddPendingUsers += (sender, e) => Console.WriteLine("Pending add: " + string.Join(" ", e.Value.UserIDs));
            client.RemovePendingUsers += (sender, e) => Console.WriteLine("Pending remove: " + e.Value.UserID);

            using (client)
            {
                string line;
                // ReadLine gives null at end of input; otherwise only an exact /quit line ends the
                // loop.
                while ((line = Console.ReadLine()) != null && line != "/quit")
                {
                    if (line == "/users")
                    {
                        client.GetUserList();
                    }
                    else if (line.StartsWith("/name "))
                    {
                        // Substring(6) drops "/name ", so "/name Foo" gives "Foo". The other three
                        // fields go back as the client holds them, since UpdateUser takes all
                        // four.
                        client.UpdateUser(line.Substring(6), client.AvatarUrl, client.InGameName, client.InGameRegion);
                    }
                    else if (line.StartsWith("/talk "))
                    {
                        // One payload per command: "/talk hi" sends the two UTF-8 bytes of "hi"
                        // between StartTransmit and EndTransmit.
                        client.StartTransmit();
                        client.Transmit(Encoding.UTF8.GetBytes(line.Substring(6)));
                        client.EndTransmit();
                    }
                    else if (line == "/leave")
                    {
                        // The loop keeps reading after leaving; the client is still disposed on
                        // /quit or end of input.
                        client.LeaveSession();
                    }
                    else
                    {
                        // Everything else, including an empty line or "/name" with no space after
                        // it, is sent as chat.
                        client.SendChatMessage(line);
                    }
                }
            }

            return 0;
        }
    }
}
