/*
 * Wraps a Device for the shell's bindable device list. Product, serial number and port read and
 * write straight through to the wrapped device. The connection and selection flags live here and
 * raise change notifications. The device's plugin is created on first use, and Connect, Disconnect
 * and GetDeviceData all go through it.
 */
using Prism.Mvvm;
using System;
using Thorlabs.PluginInterfaces;
using MelleVex.Share.Common;
using MelleVex.Share.Interfaces;

namespace MelleVex.Shell.Model

{
    public class DeviceDetail : BindableBase, ICloneable, IDeviceDetail
    {
        private bool _isConnected;
        private bool _isSelected;
        private DevicePlugin _plugin;
        private Device _device;

        public string Product
        {
            get => _device.Product;
            set => _device.Product = value;
        }
        public string SerialNumber
        {
            get => _device.SerialNumber;
            set => _device.SerialNumber = value;
        }

        public string Port
        {
            get => _device.Port;
            set => _device.Port = value;
        }
        public string FriendlyName { get; set; }
        public bool IsConnected
        {
            get { return _isConnected; }
            set { SetProperty(ref _isConnected, value); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }
        public DevicePlugin Plugin
        {
            get
            {
                // If CreatePlugin returns something other than a DevicePlugin, the cast yields
                // null and nothing is cached, so the next access tries again.
                if (_plugin == null)
                {
                    _plugin = _device.CreatePlugin() as DevicePlugin;
                }
                return _plugin;
            }
        }


        public DeviceDetail(Device device)
        {
            _device = device;
        }

        /// <summary>
        /// MemberwiseClone copies field references, so the clone shares this instance's Device and
        /// any plugin already created.
        /// </summary>
        public DeviceDetail Clone()
        {
            return (DeviceDetail)this.MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Does nothing when no DevicePlugin could be created.
        /// </summary>
        public void Connect(string connectStr)
        {
            Plugin?.GetControler().Connect(connectStr);
        }

        public void Disconnect()
        {
            Plugin?.GetControler().Disconnect();
        }

        public IDeviceData GetDeviceData()
        {
            return Plugin.GetDeviceData();
        }
    }
}
