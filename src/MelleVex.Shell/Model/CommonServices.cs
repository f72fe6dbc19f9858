/*
 * Keeps the shell's process-wide device registry and the friendly names users give to devices. The
 * single instance loads a serial-number-to-name dictionary, stored as DataContract XML text in an
 * application setting. It also subscribes to ModuleLoadedEvent, creating one plugin entry per
 * loaded entry type. GetAllDevicesInfos asks every entry for its devices and merges them into the
 * cached _deviceDetails list. ConnectDevice, DisconnectDevice, GetDeviceInfo and
 * UpdateFriendlyName then look devices up in that list by serial number. GetAllDevicesInfos has to
 * run before those lookups, because _deviceDetails stays null until its first call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.Xml;
using MelleVex.Share;
using MelleVex.Share.Common;
using CommonServiceLocator;
using Prism.Events;
using System.Configuration;
using System.IO;
using NLog;
using MelleVex.Share.Interfaces;
using System.Runtime.Serialization;
using MelleVex.Shell.Util;
using System.Windows;

namespace MelleVex.Shell.Model
{
    public class CommonServices : ICommonServices
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static CommonServices _instance;
        /// <summary>
        /// Keys are serial numbers exactly as passed in, so lookups here are case-sensitive, unlike
        /// the device-list matching that lowers both sides.
        /// </summary>
        private Dictionary<string, string> _serialNumberFriendlyNameDictionary;
        private List<DeviceDetail> _deviceDetails;
        private Dispatcher _currentDispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Gains one entry per ModuleLoadedEvent; GetAllDevices queries them in that order.
        /// </summary>
        private List<IPluginEntry> _entries = new List<IPluginEntry>();

        static CommonServices()
        {
            _instance = new CommonServices();
        }

        private CommonServices()
        {
            try
            {
                // With nothing stored yet, an empty dictionary is written first so the read below
                // has XML to parse.
                if (string.IsNullOrEmpty(Properties.Settings.Default.FirendlyName))
                {
                    _serialNumberFriendlyNameDictionary = new Dictionary<string, string>();
                    SerializeFriendlyNames();
                }

                try
                {
                    DeserializeFriendlyNames();
                }
                catch (Exception ex)
                {
                    // A setting that does not read back starts an empty dictionary, which the next
                    // saved name overwrites.
                    logger.Error(ex, "Read friendly names failed");
                    _serialNumberFriendlyNameDictionary = new Dictionary<string, string>();
                }

                // Resolving the aggregator needs the service locator to be ready when this type is
                // first touched; if it throws, the outer catch logs it and no plugin entries are
                // ever added.
                var eventAggregator = ServiceLocator.Current.GetInstance<EventAggregator>();
                eventAggregator.GetEvent<ModuleLoadedEvent>().Subscribe(OnModuleLoadedEvent);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Init CommonServices failed");

            }

        }

        public static CommonServices GetInstance()
        {
            return _instance;
        }

        private void OnModuleLoadedEvent(ModuleLoadedEventArgs args)
        {
            // Builds the plugin entry through the type's public parameterless constructor.
            object newModule = Activator.CreateInstance(args.PluginEntryType);
            _entries.Add(newModule as IPluginEntry);
        }

        private void SerializeFriendlyNames()
        {
            // Serializes the whole dictionary and saves it as the FirendlyName setting, replacing
            // the previous text.
            DataContractSerializer dcs = new DataContractSerializer(typeof(Dictionary<string, string>));
            MemoryStream memoryStream = new MemoryStream();
            dcs.WriteObject(memoryStream, _serialNumberFriendlyNameDictionary);


            // Rewinds first because WriteObject leaves the stream position at the end.
            byte[] bytes = new byte[memoryStream.Length];
            memoryStream.Seek(0, SeekOrigin.Begin);
            memoryStream.Read(bytes, 0, bytes.Length);
            // The serializer writes UTF-8; DeserializeFriendlyNames reads the text back as UTF-8.
            string result = System.Text.Encoding.UTF8.GetString(bytes);
            memoryStream.Close();

            Properties.Settings.Default.FirendlyName = result;
            Properties.Settings.Default.Save();
        }

        private void DeserializeFriendlyNames()
        {
            // Replaces the field with a new dictionary parsed from the setting; text that is not
            // valid serialized XML throws, which the constructor catches.
            MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Properties.Settings.Default.FirendlyName));
            XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas());
            DataContractSerializer ser = new DataContractSerializer(typeof(Dictionary<string, string>));
            _serialNumberFriendlyNameDictionary = (Dictionary<string, string>)ser.ReadObject(reader, true);
            reader.Close();
            stream.Close();
        }



        /// <summary>
        /// Names the cached detail matched ignoring case, then stores the name under the serial
        /// exactly as passed and saves. For example, a detail "ABC1" updated with "abc1" gets the
        /// name, but it is stored under key "abc1", which GetFriendlyName("ABC1") does not find.
        /// </summary>
        public void UpdateFriendlyName(string serialNumber, string friendlyName)
        {
            _deviceDetails.FirstOrDefault(dd => dd.SerialNumber.ToLower() == serialNumber.ToLower()).FriendlyName = friendlyName;
            _serialNumberFriendlyNameDictionary[serialNumber] = friendlyName;
            SerializeFriendlyNames();
        }

        /// <summary>
        /// Returns null both before any dictionary exists and when the serial has no exact key
        /// match.
        /// </summary>
        public string GetFriendlyName(string serialNumber)
        {
            if (_serialNumberFriendlyNameDictionary == null)
            {
                return null;
            }

            if (_serialNumberFriendlyNameDictionary.ContainsKey(serialNumber))
            {
                return _serialNumberFriendlyNameDictionary[serialNumber];
            }
            return null;
        }

        /// <summary>
        /// Concatenates each entry's devices in entry order; a serial reported by two plugins
        /// appears twice.
        /// </summary>
        public List<Device> GetAllDevices()
        {
            List<Device> result = new List<Device>();
            foreach (var plugInEntry in _entries)
            {
                var devices = plugInEntry.GetAvailableDevices();
                result.AddRange(devices);
            }
            return result;
        }

        public IReadOnlyList<DeviceDetail> DeviceDetails => _deviceDetails;

        /// <summary>
        /// The first call builds the list outright; later calls merge the fresh report into the
        /// same list, so existing DeviceDetail objects and their state survive.
        /// </summary>
        public List<DeviceDetail> GetAllDevicesInfos()
        {
            if (_deviceDetails == null)
            {
                _deviceDetails = new List<DeviceDetail>();
                foreach (var device in GetAllDevices())
                {
                    _deviceDetails.Add(new DeviceDetail(device) { FriendlyName = this.GetFriendlyName(device.SerialNumber) });
                }
                return _deviceDetails;
            }
            var devices = GetAllDevices();
            // Only devices whose serial, ignoring case, is not cached yet become new details.
            var newDeivceDetails = devices.Where(d => _deviceDetails.All(di => di.SerialNumber.ToLower() != d.SerialNumber.ToLower()))
                .Select(d => new DeviceDetail(d) { FriendlyName = this.GetFriendlyName(d.SerialNumber) }).ToList();

            // A detail is dropped only if it is disconnected and no longer reported; a connected
            // device stays even when it disappears. Iterating a copy allows removal. Example:
            // cached A (connected) and B (disconnected), report A and C, giving A, C.
            var removeList = _deviceDetails.ToList().Where(di => !di.IsConnected && devices.All(d => di.SerialNumber.ToLower() != d.SerialNumber.ToLower())).ToList();
            foreach (var di in removeList)
            {
                _deviceDetails.Remove(di);
            }

            foreach (var dd in newDeivceDetails)
            {
                _deviceDetails.Add(dd);
            }


            return _deviceDetails;
        }

        /// <summary>
        /// Matches the serial with exact case, unlike GetDeviceInfo, and marks the detail connected
        /// before calling Connect. On failure the detail is removed, so a later GetAllDevicesInfos
        /// re-adds it as new if it is still reported.
        /// </summary>
        public bool ConnectDevice(string serialNumber)
        {
            var deviceDtail = _deviceDetails.FirstOrDefault(di => di.SerialNumber == serialNumber);
            if (deviceDtail == null)
            {
                throw new ArgumentException($"{serialNumber} is not a available device serial number");
            }
            deviceDtail.IsConnected = true;
            try
            {
                deviceDtail.Plugin.GetControler().Connect(deviceDtail.Port);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Open devcie {0} failed", deviceDtail.SerialNumber);
                this._deviceDetails.Remove(deviceDtail);
                return false;
            }
        }

        /// <summary>
        /// Closes the plugin controller before dropping the detail and cancelling reconnection for
        /// this serial; if Close throws, the detail stays cached with IsConnected false.
        /// </summary>
        public void DisconnectDevice(string serialNumber)
        {
            var deviceDtail = GetDeviceInfo(serialNumber);
            if (deviceDtail == null)
            {
                throw new ArgumentException($"{serialNumber} is not a available device serial number");
            }
            deviceDtail.IsConnected = false;
            var pluginController = deviceDtail.Plugin.GetControler();
            pluginController.Close();
            this._deviceDetails.Remove(deviceDtail);
            ReconnectionManager.GetInstaince().ManualCancel(serialNumber);
        }

        /// <summary>
        /// Matches ignoring case and returns null when no detail matches.
        /// </summary>
        public DeviceDetail GetDeviceInfo(string serialNumber)
        {
            return _deviceDetails.FirstOrDefault(di => di.SerialNumber.ToLower() == serialNumber.ToLower());
        }

        /// <summary>
        /// Returns an empty list before the first GetAllDevicesInfos rather than throwing.
        /// </summary>
        public List<IDeviceDetail> GetAllOpenedDeviceInfos()
        {
            if (_deviceDetails == null)
            {
                return new List<IDeviceDetail>();
            }
            return _deviceDetails.Where(d => d.IsConnected)
                .Select(d => d as IDeviceDetail).ToList();
        }
    }
}
