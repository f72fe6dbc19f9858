/*
 * Finds the upTEC controllers among the TLUP instruments and builds a plug-in for each one the
 * host picks. GetAvailableDevices searches the TLUP resources and keeps each available one whose
 * model starts with "upTEC", as an UpTecDevice carrying product, serial and resource name. The
 * device's CreatePlugin builds an UpTecPlugin, which owns one UpTECModel and one view model over
 * it. Connect, Disconnect, Reconnect and Close go straight to the model, and both views share that
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Text;
using melleVex.upTEC.Model;
using melleVex.upTEC.ViewModels;
using melleVex.upTEC.Views;
using MelleVex.Share.Common;
using MelleVex.Share.Interfaces;
using Thorlabs.PluginInterfaces;
using Thorlabs.TLUP_32.Interop;

namespace melleVex.upTEC
{
    /// <summary>
    /// Entry of the upTEC plug-in: lists the TLUP instruments that are upTEC controllers.
    /// </summary>
    public class UpTecPluginEntry : IPluginEntry
    {
        /// <summary>
        /// Returns an empty list when the search reports no resources or none of them qualifies.
        /// </summary>
        public IEnumerable<Device> GetAvailableDevices()
        {
            var devices = new List<Device>();
            // The zero handle means this instance is used only to enumerate resources; the using
            // block disposes it before the list is returned.
            using (var finder = new TLUP(IntPtr.Zero))
            {
                // The indexes 0 to count − 1 read below are the ones this search produced.
                finder.FindResource(out uint count);
                for (uint i = 0; i < count; i++)
                {
                    // Buffers of TLUP.BufferSize are filled by the interop calls; fresh ones per
                    // index keep a longer earlier value from leaking into the next entry.
                    StringBuilder name = new StringBuilder(TLUP.BufferSize), model = new StringBuilder(TLUP.BufferSize),
                        serial = new StringBuilder(TLUP.BufferSize), manufacturer = new StringBuilder(TLUP.BufferSize);
                    finder.GetResourceInformation(i, model, serial, manufacturer, out bool available);
                    // The prefix test ignores case, so "UPTEC" and "upTec2" both pass; busy
                    // resources are skipped even when the model matches.
                    if (!available || !model.ToString().StartsWith("upTEC", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The resource name is fetched only for kept entries and becomes Port, the
                    // kind of string Connect hands to the model.
                    finder.GetResourceName(i, name);
                    devices.Add(new UpTecDevice { Product = model.ToString(), SerialNumber = serial.ToString(), Port = name.ToString() });
                }
            }
            return devices;
        }
    }

    /// <summary>
    /// Each CreatePlugin call returns a new plug-in with its own model, so plug-ins never share
    /// device state.
    /// </summary>
    public class UpTecDevice : Device
    {
        public override DevicePlugin CreatePlugin() => new UpTecPlugin();
    }

    /// <summary>
    /// The plug-in of one upTEC: the model, its view model (built here, on the UI thread, before
    /// the device opens) and the views, built on first request.
    /// </summary>
    public class UpTecPlugin : DevicePlugin, IPluginController, IPluginUI
    {
        /// <summary>
        /// The one model behind everything: the view model wraps it and GetDeviceData returns it.
        /// </summary>
        private readonly UpTECModel _model = new UpTECModel();
        private readonly MainContentViewModel _viewModel;
        private object _topView;
        private object _mainView;

        /// <summary>
        /// The view model exists from construction, so views built later and the device calls all
        /// work on the same instance.
        /// </summary>
        public UpTecPlugin() => _viewModel = new MainContentViewModel(_model);

        /// <summary>
        /// The plug-in is its own controller and UI, so both host handles reach the same model and
        /// view model.
        /// </summary>
        public override IPluginController GetControler() => this;
        public override IPluginUI GetPluginUI() => this;
        public override IDeviceData GetDeviceData() => _model;

        /// <summary>
        /// Each connection call only forwards to the model, so the plug-in adds no state of its own
        /// around opening and closing.
        /// </summary>
        public void Connect(string port) => _model.Open(port);
        public void Disconnect() => _model.CloseDevice();
        public void Reconnect() => _model.Reopen();
        public void Close() => _model.Close();

        /// <summary>
        /// Built on first request and cached, so repeated calls return the same view; both views
        /// bind to the one view model and show the same state.
        /// </summary>
        public object GetTopView() => _topView ?? (_topView = new RibbonView { DataContext = _viewModel });
        public object GetMainView() => _mainView ?? (_mainView = new MainContentView { DataContext = _viewModel });
    }
}
