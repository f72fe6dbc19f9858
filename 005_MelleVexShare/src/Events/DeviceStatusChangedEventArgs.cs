using System;

namespace MelleVex.Share.Events
{
    public class DeviceStatusChangedEventArgs : EventArgs
    {
        public enum Status
        {
            StartDevice,  
            StopDevice,

            Open,
            Close,

            Disconnected,
            Reconnection,
        };

        public DeviceStatusChangedEventArgs.Status DeviceStatus { get; set; }
    }
}
