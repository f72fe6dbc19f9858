/*
 * Event arguments that carry one device status. The nested enum groups start/stop commands,
 * open/close requests, disconnect and reconnect, completion and error steps, load/unload,
 * abnormal/resolved states and plug-in/plug-out.
 */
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

            OpenNetworkComplete,
            OpenDeviceComplete,
            SetTemperatureComplete,
            Error,
            CloseDeviceComplete,
            CloseComplete,

            Loaded,
            Unloading,
            Abnormal,
            Resolved,
            DevicePlugIn,
            DevicePlugOut,
        };

        public DeviceStatusChangedEventArgs.Status DeviceStatus { get; set; }
    }
}
