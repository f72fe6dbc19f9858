using Prism.Events;

namespace MelleVex.Share.Events
{
    /// <summary>
    /// Device close event to notify subscribers to close.
    /// The publisher will pass a string as the device serial number
    /// </summary>
    public class DeviceCloseEvent : PubSubEvent<string>
    {
    }
}
