/*
 * The join outcome; the stub server fills ClientID only on Success.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class JoinSessionResponse : Contract<JoinSessionResponse>
    {
        public JoinSessionStatus Status { get; set; }

        public int ClientID { get; set; }
    }
}
