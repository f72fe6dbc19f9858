/*
 * Backs the main window by holding the collection of connected devices, tracking which one is
 * selected and showing that device's plugin views in the ribbon and main content regions.
 * AutoConnect fills the collection at startup and restores the selection saved in settings. Later
 * the connection dialog rebuilds the collection and DeviceCloseEvent shrinks it. On application
 * exit the selection, or the combined graph marker, is written back to settings. The remaining
 * commands open modal dialogs or the documents folder.
 */
using NLog;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Thorlabs.PluginInterfaces;
using MelleVex.Shell.Model;
using MelleVex.Shell.Properties;
using MelleVex.Shell.Util;
using MelleVex.Share.Common;
using MelleVex.Share.Controls;
using MelleVex.Share.Events;
using MelleVex.Share.Interfaces;
using System.Windows.Threading;
using MelleVex.Shell.Localization;
using MelleVex.Shell.Views;
using MelleVex.Share.Services;

namespace MelleVex.Shell.ViewModels
{
    public class MainWindowViewModel : BindableBase
    {
        private bool _isCombinedGraphSelected;
        private CommonServices _commonServices = CommonServices.GetInstance();
        private DeviceDetail _selectedDevice;
        private IRegionManager _regionManager;
        /// <summary>
        /// Stored in settings in place of a serial number when the combined graph, not a device,
        /// was selected.
        /// </summary>
        private const string combinedGraphString = "combined\ngraph";
        private static ShellLocalizationService localizationService = ShellLocalizationService.GetInstance();
        private static ReconnectionManager reconnectionManager = ReconnectionManager.GetInstaince();

        public ICommand ConnectionCommand { get; private set; }
        public ICommand SWOptionsCommand { get; private set; }
        public ICommand SWUpdateCommand { get; private set; }
        public ICommand SupportCommand { get; private set; }
        public ICommand HelpCommand { get; private set; }

        private IEventAggregator _eventAggregator = CommonServiceLocator.ServiceLocator.Current.GetInstance<IEventAggregator>();
        private ObservableCollection<DeviceDetail> _deviceDetails;
        private Dispatcher _currentDispatcher = Dispatcher.CurrentDispatcher;

        public ObservableCollection<DeviceDetail> DeviceDetails
        {
            get { return _deviceDetails; }
            set { SetProperty(ref _deviceDetails, value); }
        }

        public bool IsCombinedGraphSelected
        {
            get { return _isCombinedGraphSelected; }
            set { SetProperty(ref _isCombinedGraphSelected, value); }
        }

        /// <summary>
        /// The setter calls UpdateView every time, even when the value is unchanged; AutoConnect,
        /// the disconnect handler and the connection command assign _selectedDevice directly and
        /// call UpdateView themselves.
        /// </summary>
        public DeviceDetail SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                SetProperty(ref _selectedDevice, value);

                UpdateView();
            }
        }

        public MainWindowViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;

            ConnectionCommand = new DelegateCommand(ConnectionCommandExecute, ConnectionCommandCanExecute);
            SWOptionsCommand = new DelegateCommand(SWOptionsCommandExecute, SWOptionsCommandCanExecute);
            SWUpdateCommand = new DelegateCommand(SWUpdateCommandExecute, SWUpdateCommandCanExecute);
            SupportCommand = new DelegateCommand(SupportCommandExecute, SupportCommandCanExecute);
            HelpCommand = new DelegateCommand(HelpCommandExecute, HelpCommandCanExecute);

            // The handler receives a serial number and runs on the UI thread, where it edits
            // DeviceDetails.
            _eventAggregator.GetEvent<DeviceCloseEvent>().Subscribe(OnDeviceDisconnected, ThreadOption.UIThread);

            Application.Current.Exit += Current_Exit;
            TemperatureUnitService.GetInstance().TemperatureUnitChangedEvent += MainWindowViewModel_TemperatureUnitChangedEvent;

        }

        private void MainWindowViewModel_TemperatureUnitChangedEvent(object sender, TemperatureUnitChangedEventArgs e)
        {
            // Persists each new temperature unit at once rather than at exit.
            Settings.Default.SelectedUnit = e.NewUnit;
            Settings.Default.Save();
        }

        /// <summary>
        /// Runs synchronously on the application dispatcher. With no device selected, every active
        /// view in both regions is deactivated; the active lists are copied first because
        /// deactivating changes them. Otherwise the combined graph flag is cleared, and the
        /// plugin's top and main views are each added to their region once and then activated.
        /// </summary>
        private void UpdateView()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_selectedDevice == null)
                {
                    var ribbonRegion = _regionManager.Regions[RegionNames.RibbonRegionName];
                    foreach (var view in ribbonRegion.ActiveViews.ToList())
                    {
                        ribbonRegion.Deactivate(view);
                    }

                    var mainContentRegion = _regionManager.Regions[RegionNames.MainContentRegionName];
                    foreach (var view in mainContentRegion.ActiveViews.ToList())
                    {
                        mainContentRegion.Deactivate(view);
                    }
                }
                else
                {
                    if (IsCombinedGraphSelected)
                    {
                        IsCombinedGraphSelected = false;
                    }
                    var ribbonRegion = _regionManager.Regions[RegionNames.RibbonRegionName];
                    var ribbon = _selectedDevice.Plugin.GetPluginUI().GetTopView();
                    if (!ribbonRegion.Views.Contains(ribbon))
                    {
                        ribbonRegion.Add(ribbon);
                    }
                    ribbonRegion.Activate(ribbon);

                    var mainContentRegion = _regionManager.Regions[RegionNames.MainContentRegionName];
                    var mainContent = _selectedDevice.Plugin.GetPluginUI().GetMainView();
                    if (!mainContentRegion.Views.Contains(mainContent))
                    {
                        mainContentRegion.Add(mainContent);
                    }
                    mainContentRegion.Activate(mainContent);
                }
            });
        }
        ///<summary> 
        ///save selected device
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            var selectdDevice = DeviceDetails.FirstOrDefault(d => d.IsSelected);
            if (selectdDevice != null)
            {
                Settings.Default.SelectedDevice = selectdDevice.SerialNumber;
            }
            else
            {
                if (IsCombinedGraphSelected)
                {
                    Settings.Default.SelectedDevice = combinedGraphString;
                }
                else
                {
                    Settings.Default.SelectedDevice = null;
                }
            }

            Settings.Default.Save();
        }

        private string WarningStr => localizationService.GetLocalizationString<ShellLocalizationKey>(ShellLocalizationKey.Warning);

        /// <summary>
        /// Every known device is marked connected before its connection attempt. Devices that fail
        /// are collected and removed after the loop, since removing from DeviceDetails while
        /// enumerating it would throw. One warning line per failure, naming the friendly name or
        /// the serial if that is empty, is shown together in a single message box at the end.
        /// </summary>
        public void AutoConnect()
        {
            DeviceDetails = new ObservableCollection<DeviceDetail>(_commonServices.GetAllDevicesInfos());
            List<string> failMsg = new List<string>();
            List <DeviceDetail> failDevices= new List<DeviceDetail>();

            foreach (var deviceInfo in DeviceDetails)
            {
                deviceInfo.IsConnected = true;
                if (!_commonServices.ConnectDevice(deviceInfo.SerialNumber))
                {
                    var deviceName = string.IsNullOrEmpty(deviceInfo.FriendlyName) ? deviceInfo.SerialNumber : deviceInfo.FriendlyName;
                    failMsg.Add(string.Format(localizationService.GetLocalizationString<ShellLocalizationKey>(ShellLocalizationKey.ConnectFailed), deviceName));
                    failDevices.Add(deviceInfo);
                }
            }

            foreach (var deviceInfo in failDevices)
            {
                DeviceDetails.Remove(deviceInfo);
            }

            //select last selected device and show UI for it
            if (DeviceDetails.Count > 0)
            {
                // With the combined graph marker saved, no device is selected, and UpdateView
                // below deactivates all device views.
                if (combinedGraphString == Settings.Default.SelectedDevice)
                {
                    IsCombinedGraphSelected = true;
                }
                else
                {
                    // Serials are compared case-insensitively, so a saved abc123 matches a device
                    // ABC123. No saved value, or a saved device that did not connect, falls back
                    // to the first device.
                    var lastSelectedDevice = DeviceDetails.FirstOrDefault(dd => Settings.Default.SelectedDevice != null && dd.SerialNumber.ToLower() == Settings.Default.SelectedDevice.ToLower());
                    if (lastSelectedDevice == null)
                    {
                        DeviceDetails[0].IsSelected = true;
                        _selectedDevice = DeviceDetails[0];
                    }
                    else
                    {
                        lastSelectedDevice.IsSelected = true;
                        _selectedDevice = lastSelectedDevice;
                    }
                }

                UpdateView();
            }

            if (failMsg.Count() > 0)
            {
                MelleVex.Share.Controls.MessageBox.Show(string.Join("\n", failMsg), WarningStr);
            }



        }

        /// <summary>
        /// Matches the serial case-insensitively and ignores unknown serials. After the removal,
        /// when nothing is selected and devices remain, the first one is selected and its views
        /// shown. The nested dispatcher call runs directly, since this handler already runs on the
        /// UI thread.
        /// </summary>
        private void OnDeviceDisconnected(string serialNumber)
        {
            DeviceDetail disconnectedDevice = DeviceDetails.FirstOrDefault(d => d.SerialNumber.ToLower() == serialNumber.ToLower());

            if (disconnectedDevice != null)
            {
                _commonServices.DisconnectDevice(disconnectedDevice.SerialNumber);
                DeviceDetails.Remove(disconnectedDevice);
                // The views of a removed selected device are cleared before a replacement is chosen.
                if (_selectedDevice == disconnectedDevice)
                    SelectedDevice = null;

                if (_selectedDevice == null && DeviceDetails.Count != 0)
                {
                    _selectedDevice = DeviceDetails[0];
                    _selectedDevice.IsSelected = true;
                    //Update UI with dispatcher, to make sure UI operation is executed in UI thread
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        UpdateView();
                    });
                }
            }
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, so only an explicit true rebuilds the collection
        /// from the shared device list, keeping connected entries. The selection comes from the
        /// IsSelected flags the dialog left, and if none is set UpdateView clears the regions.
        /// </summary>
        private void ConnectionCommandExecute()
        {
            var selectDeviceWindow = new SelectDeviceWindow();
            selectDeviceWindow.Owner = Application.Current.MainWindow;
            var result = selectDeviceWindow.ShowDialog();
            if (true == result)
            {
                DeviceDetails = new ObservableCollection<DeviceDetail>(_commonServices.DeviceDetails.Where(di => di.IsConnected));

                _selectedDevice = DeviceDetails.FirstOrDefault(d => d.IsSelected);
                UpdateView();
            }

        }
        /// <summary>
        /// All five commands are always enabled.
        /// </summary>
        private bool ConnectionCommandCanExecute() => true;

        /// <summary>
        /// Each dialog here and below is owned by the main window and shown modally, and its result
        /// is not used.
        /// </summary>
        private void SWOptionsCommandExecute()
        {
            var settingsWindow = new OptionWindow();
            settingsWindow.Owner = Application.Current.MainWindow;
            settingsWindow.ShowDialog();
        }
        private bool SWOptionsCommandCanExecute() => true;

        private void SWUpdateCommandExecute()
        {
            var window = new UpdateWindow();
            window.Owner = Application.Current.MainWindow;
            window.ShowDialog();
        }
        private bool SWUpdateCommandCanExecute() => true;
        private void SupportCommandExecute()
        {
            var window = new SupportWindow();
            window.Owner = Application.Current.MainWindow;
            window.ShowDialog();
        }
        private bool SupportCommandCanExecute() => true;

        /// <summary>
        /// The assembly directory
        /// </summary>
        private static string AssemblyDirectory => System.IO.Path.GetDirectoryName(System.Uri.UnescapeDataString(new System.UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Path));

        /// <summary>
        /// Opens the Documents folder beside the parent of the assembly directory. For an assembly
        /// in C:\App\bin the path is C:\App\bin\..\Documents\, which resolves to C:\App\Documents\.
        /// AssemblyDirectory takes the folder from the assembly's CodeBase URI and unescapes it, so
        /// encoded characters such as %20 become real path characters.
        /// </summary>
        private void HelpCommandExecute()
        {
            System.Diagnostics.Process.Start(AssemblyDirectory + "\\..\\Documents\\");
        }

        private bool HelpCommandCanExecute() => true;

    }
}
