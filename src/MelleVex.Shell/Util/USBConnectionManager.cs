/*
 * Watches for USB devices being unplugged and disconnects the matching device when the removal was
 * not expected. Init hooks a window's message loop and registers that window for device interface
 * notifications. NotificationHandlerMethod then reads each removal broadcast and takes an id part
 * and a serial number out of the device name. Unless that serial was first announced through
 * AddPlannedDisconnectDevice, it disconnects the device and publishes DeviceDisconnectedEvent. One
 * shared instance is built by the static constructor and reached through GetInstance, and Shutdown
 * undoes the registration.
 */
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using MelleVex.Shell.Model;
using MelleVex.Share.Events;

namespace MelleVex.Shell.Util
{
    public class USBConnectionManager
    {
        public const int DeviceArrivedEventID = 0x8000;
        public const int DeviceRemovedEventID = 0x8004;
        public const int DeviceChangedEventTypeID = 0x0219;
        public const int DeviceInterfaceID = 0x0005;

        /// <summary>
        /// Full interface broadcast, read from the message's lparam only after the header shows the
        /// DeviceInterfaceID type; Name holds up to 255 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class DevBroadcastDeviceinterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Name;

        }
        /// <summary>
        /// Registration filter; only the size, type and class GUID are filled in, and Name is a
        /// one-element placeholder.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DevBroadcastDeviceinterfaceFilter
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public char[] Name;

        }

        [StructLayout(LayoutKind.Sequential)]
        public class DevBroadcast
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
        }
        
        internal class NativeMethods
        {
            private const string nativeLibrary = "user32.dll";
            [DllImport(nativeLibrary, CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "RegisterDeviceNotification")]
            public static extern IntPtr RegisterRecipient(IntPtr recipient, IntPtr notificationFilter, int flags);
            [DllImport(nativeLibrary, CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "UnregisterDeviceNotification")]
            public static extern bool UnregisterRecipient(IntPtr notificationHandle);

        }

        delegate IntPtr NotificationHandler(IntPtr notification, int eventTypeID, IntPtr eventID, IntPtr lparam, ref bool handled);
        private readonly IEventAggregator _eventAggregator;
        private readonly CommonServices _commonServices;


        private static readonly USBConnectionManager _instance;
        private IntPtr _registeredWindowHandle;
        private readonly Guid deviceInterfaceGUID = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        /// <summary>
        /// Maps each registered window handle to the notification handle Windows returned for it,
        /// so a window is registered at most once and can be unregistered later.
        /// </summary>
        private readonly IDictionary<IntPtr, IntPtr> registeredRecipient = new Dictionary<IntPtr, IntPtr>();
        /// <summary>
        /// Serial numbers whose next removal is expected and must not trigger a disconnect here.
        /// </summary>
        private List<string> _plannedDisconnectDevices = new List<string>();

        private USBConnectionManager() {
            _eventAggregator = CommonServiceLocator.ServiceLocator.Current.GetInstance<IEventAggregator>();
            _commonServices = CommonServices.GetInstance();
        }
        /// <summary>
        /// Runs once, when the class is first used; the private constructor resolves the event
        /// aggregator through the service locator, so the locator must be set up before GetInstance
        /// is first called.
        /// </summary>
        static USBConnectionManager()
        {
            _instance = new USBConnectionManager();
        }
        public static USBConnectionManager GetInstance()
        {
            return _instance;
        }


        /// <summary>
        /// A null source is ignored. The hook is added even if registration fails, but the handle
        /// is stored only on success, so Shutdown then finds nothing to unregister.
        /// </summary>
        public void Init(HwndSource observerHandle)
        {
            if (null != observerHandle)
            {
                var handle = observerHandle.Handle;
                observerHandle.AddHook(NotificationHandlerMethod);
                if (RegisterDeviceNotificationRecipient(handle))
                {
                    _registeredWindowHandle = handle;
                }
            }
        }

        public void Shutdown()
        {
            UnregisterDeviceNotificationRecipient(_registeredWindowHandle);
        }

        /// <summary>
        /// Returns false when the recipient is already registered or Windows returns a zero handle;
        /// the exception thrown in that case is caught below, so callers only see false. A flags
        /// value of 0 tells Windows the recipient is a window handle.
        /// </summary>
        public bool RegisterDeviceNotificationRecipient(IntPtr recipient)
        {
            bool result = true;

            try
            {
                DevBroadcastDeviceinterfaceFilter data = new DevBroadcastDeviceinterfaceFilter();
                data.DeviceType = DeviceInterfaceID;
                data.ClassGuid = deviceInterfaceGUID;
                // Size comes from the marshalled layout, because Windows reads the structure
                // length from this field.
                data.Size = Marshal.SizeOf(data);

                IntPtr dataPointer = Marshal.AllocHGlobal(data.Size);
                Marshal.StructureToPtr(data, dataPointer, true);

                if (!(registeredRecipient.ContainsKey(recipient)))
                {
                    IntPtr handle = NativeMethods.RegisterRecipient(recipient, dataPointer, 0);
                    Marshal.FreeHGlobal(dataPointer);

                    if (IntPtr.Zero != handle)
                    {
                        registeredRecipient.Add(recipient, handle);
                    }
                    else
                    {
                        result = false;
                        throw new Exception("USB NotificationManager:\nUnable to register Recipient.");
                    }
                }
                else
                {
                    Marshal.FreeHGlobal(dataPointer);
                    result = false;
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns true also for a recipient that was never registered, and false only if an
        /// exception occurs; removing the entry lets the window be registered again.
        /// </summary>
        public bool UnregisterDeviceNotificationRecipient(IntPtr recipient)
        {
            bool result = true;

            try
            {
                IntPtr handle;
                if (registeredRecipient.TryGetValue(recipient, out handle))
                {
                    NativeMethods.UnregisterRecipient(handle);
                    registeredRecipient.Remove(recipient);
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Window procedure hook. Only device change messages are inspected, arrivals fall through,
        /// and only removals act. handled is always set to false, so the message still reaches
        /// other hooks and default processing.
        /// </summary>
        private IntPtr NotificationHandlerMethod(IntPtr notification, int eventType, IntPtr eventID, IntPtr lparam, ref bool handled)
        {
            IntPtr returnValue = IntPtr.Zero;
            if (DeviceChangedEventTypeID == eventType)
            {
                var id = (int)eventID;
                switch (id)
                {
                    case DeviceArrivedEventID:
                        break;

                    case DeviceRemovedEventID:
                        DevBroadcast devBroadcast = new DevBroadcast();
                        // The header is read first because lparam may point to a smaller broadcast
                        // type than the interface structure read next.
                        Marshal.PtrToStructure(lparam, devBroadcast);
                        if (DeviceInterfaceID == devBroadcast.DeviceType)
                        {
                            DevBroadcastDeviceinterface devBroadcastDeviceInterface = new DevBroadcastDeviceinterface();
                            Marshal.PtrToStructure(lparam, devBroadcastDeviceInterface);

                            // Splits the name on '#', and names with fewer than three parts are
                            // ignored. For example \\?\USB#VID_1313&PID_8102#ABC123#{…} gives four
                            // parts. Part 1, VID_1313&PID_8102, is matched against the three ids
                            // below, and part 2, ABC123, is used as the serial number.
                            var dataString = devBroadcastDeviceInterface.Name.Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            if (3 <= dataString.Length)
                            {
                                var WFELId = "VID_1313&PID_8101";
                                var CLId = "VID_1313&PID_8102";
                                var RWELId = "VID_1313&PID_8103";

                                //we need to handle disconnect actively. so if we cannot find it in plannedDisconnect list, we disconnect it here
                                if (_plannedDisconnectDevices.Contains(dataString[2]))
                                {
                                    // Each removal consumes one entry, so a serial added twice is
                                    // still treated as planned on its next removal; the match is
                                    // case-sensitive.
                                    _plannedDisconnectDevices.Remove(dataString[2]);
                                }
                                else if (WFELId.Equals(dataString[1]) || CLId.Equals(dataString[1]) || RWELId.Equals(dataString[1]))
                                {
                                    // Nothing happens for a serial CommonServices does not know or
                                    // for a device not marked connected.
                                    DeviceDetail deviceInfo = _commonServices.GetDeviceInfo(dataString[2]);

                                    if (null != deviceInfo && deviceInfo.IsConnected)
                                    {
                                        deviceInfo.Disconnect();
                                        _eventAggregator.GetEvent<DeviceDisconnectedEvent>().Publish(new DisconnectEventArgs() { DeviceSerialNumber = dataString[2] });
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            handled = false;
            return returnValue;
        }

        /// <summary>
        /// Call before disconnecting a device on purpose, so its coming removal event is not
        /// handled as an unplug.
        /// </summary>
        public void AddPlannedDisconnectDevice(string deviceSerailNumber)
        {
            _plannedDisconnectDevices.Add(deviceSerailNumber);
        }

        public void ClearPlannedDisconnectDevice()
        {
            _plannedDisconnectDevices.Clear();
        }
    }
}
