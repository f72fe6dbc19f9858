/*
 * Finds upTEMP loggers through the TLUP driver and gives each one a plug-in that forwards
 * connection calls to a single UpTempModel and hands out its views. GetAvailableDevices opens a
 * search session and walks every resource. It keeps only resources that are available and whose
 * model starts with "upTEMP". Each UpTempDevice it returns creates a fresh UpTempPlugin. That
 * plug-in builds its view models in the constructor and creates each view on first request, then
 * reuses it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using melleVex.UpTemp.Model;
using melleVex.UpTemp.ViewModels;
using melleVex.UpTemp.Views;
using MelleVex.Share.Common;
using MelleVex.Share.Interfaces;
using Thorlabs.PluginInterfaces;
using Thorlabs.TLUP_32.Interop;

namespace melleVex.UpTemp
{
    /// <summary>
    /// Entry of the upTEMP plug-in: lists the TLUP instruments that are upTEMP loggers.
    /// </summary>
    public class UpTempPluginEntry : IPluginEntry
    {
        public IEnumerable<Device> GetAvailableDevices()
        {
            var devices = new List<Device>();
            // The session comes from a null handle and serves only the resource search; the using
            // block disposes it before the list is returned.
            using (var finder = new TLUP(IntPtr.Zero))
            {
                // With a count of zero the loop does not run and an empty list is returned.
                finder.FindResource(out uint count);
                for (uint i = 0; i < count; i++)
                {
                    StringBuilder name = new StringBuilder(TLUP.BufferSize), model = new StringBuilder(TLUP.BufferSize),
                        serial = new StringBuilder(TLUP.BufferSize), manufacturer = new StringBuilder(TLUP.BufferSize);
                    finder.GetResourceInformation(i, model, serial, manufacturer, out bool available);
                    // The comparison ignores case, so "UPTEMP" passes as well as "upTEMP". The
                    // resource name is only fetched for the entries that are kept.
                    if (!available || !model.ToString().StartsWith("upTEMP", StringComparison.OrdinalIgnoreCase))
                        continue;
                    finder.GetResourceName(i, name);
                    // Port holds the resource name; Connect later hands this string to the model's
                    // Open.
                    devices.Add(new UpTempDevice { Product = model.ToString(), SerialNumber = serial.ToString(), Port = name.ToString() });
                }
            }
            return devices;
        }
    }

    public class UpTempDevice : Device
    {
        public override DevicePlugin CreatePlugin() => new UpTempPlugin();
    }

    /// <summary>
    /// The plug-in of one upTEMP: the model, its view models (built here, on the UI thread, before
    /// the device opens) and the views, built on first request.
    /// </summary>
    public class UpTempPlugin : DevicePlugin, IPluginController, IPluginUI
    {
        private readonly UpTempModel _model = new UpTempModel();
        private readonly MainContentViewModel _mainViewModel;
        private readonly RibbonContentViewModel _ribbonViewModel;
        private object _topView;
        private object _mainView;

        public UpTempPlugin()
        {
            _mainViewModel = new MainContentViewModel(_model);
            _ribbonViewModel = new RibbonContentViewModel(_model);
        }

        public override IPluginController GetControler() => this;
        public override IPluginUI GetPluginUI() => this;
        public override IDeviceData GetDeviceData() => _model;

        public void Connect(string port) => _model.Open(port);
        public void Disconnect() => _model.CloseDevice();
        public void Reconnect() => _model.Reopen();
        public void Close() => _model.Close();

        /// <summary>
        /// The assignment inside ?? caches the view, so every later call returns the same instance
        /// with the same DataContext.
        /// </summary>
        public object GetTopView() => _topView ?? (_topView = new RibbonView { DataContext = _ribbonViewModel });
        public object GetMainView() => _mainView ?? (_mainView = new MainContentView { DataContext = _mainViewModel });
    }
}
