/*
 * Names a new instance ID; the stub server sends it from its instance command.
 */
using Dratavo.SocketInterface;

namespace Dratavo.Voice.Contracts
{
    public class VoiceInstanceChangedNotification : Contract<VoiceInstanceChangedNotification>
    {
        public string InstanceID { get; set; }
    }
}
