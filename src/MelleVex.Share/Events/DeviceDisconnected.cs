/*
 * Prism pub/sub event whose payload carries the disconnected device's serial number.
 */
using Prism.Events;

namespace MelleVex.Share.Events
{
    public class DisconnectEventArgs
    {
        public string DeviceSerialNumber { get; set; }
    }

    public class DeviceDisconnectedEvent : PubSubEvent<DisconnectEventArgs>
    {
    }
}
