/*
 * Drives a firmware-update screen: the user picks a local .dfu file or an online firmware, the
 * file's suffix is read, matching USB devices are searched for, and the checked devices are
 * flashed one after another. DFU_Process instances created by CreateDFUProcess raise search,
 * progress and download events that fill the device list, the search state and each device's
 * status. Commands are enabled from shared flags (_isSearchingDevices, _isWritingDFU, _sufix,
 * _selectedDeviceCount), and changes to those flags raise CanExecuteChanged. Writing runs on a
 * worker thread that waits on an AutoResetEvent, set by the download-status handler, before it
 * moves to the next device.
 */
using CommonServiceLocator;
using NLog;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Thorlabs.DFULib_32;
using MelleVex.Share.Events;
using MelleVex.Share.Services;
using MelleVex.Shell.Localization;
using MelleVex.Shell.Util;

namespace MelleVex.Shell.ViewModels
{
    public class FirmwareUpdateViewModel : BindableBase
    {
        #region Fields

        private string _selectedDUFFile;
        private string _status;
        private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private IEventAggregator _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
        private ShellLocalizationService _localizationService = ShellLocalizationService.GetInstance();
        private IFirmware _selectedFirmware;
        private Dictionary<string, FirmwareInfo> _firmwareInfos;
        private bool _isWritingDFU = false;
        private DeviceSelectViewModel _currentWritingDevice;
        private Task _writingDFUTask;
        private CancellationTokenSource _cancellationTokenSource;
        private bool _isSearchingDevices = false;
        private DFU_Process _searchProcess;
        private int _selectedDeviceCount = 0;
        private int _searchProgressPercentage;
        private ProcessStatus _searchStatus;
        private DFU_Sufix _sufix;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Process_DownloadStatusChange sets this, and the write loop waits on it once per device.
        /// Because it resets automatically, each wait consumes exactly one signal.
        /// </summary>
        private AutoResetEvent _downloadStatusChangedEvent = new AutoResetEvent(false);
        public  bool? _isAllSelected = false;
        #endregion


        #region Properties
        public DelegateCommand SelectDFUFileCommand { get; private set; }
        public DelegateCommand ListAvailableDevicesCommand { get; private set; }
        public DelegateCommand AbortListAvailableDevicesCommand { get; private set; }
        public DelegateCommand WriteDFUToDevicesCommand { get; private set; }
        public ObservableCollection<IFirmware> AvailableFirmware { get; } = new ObservableCollection<IFirmware>();
        public ObservableCollection<DeviceSelectViewModel> AvailableDevices { get; } = new ObservableCollection<DeviceSelectViewModel>();
        /// <summary>
        /// Every assignment, even of an equal value, re-reads the DFU file through
        /// OnSelectedDFUFileChanged, because that call does not depend on SetProperty's result.
        /// </summary>
        public string SelectedDUFFile
        {
            get => _selectedDUFFile;
            set
            {
                SetProperty(ref _selectedDUFFile, value);
                OnSelectedDFUFileChanged();
            }
        }
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
        /// <summary>
        /// Builds the status text. With no valid suffix it is the localized description alone;
        /// otherwise the suffix's DeviceID, rendered by VersionInfoBCDToString, is appended to that
        /// text.
        /// </summary>
        private string GetDFUVersion()
        {
            if (_sufix == null)
                return _localizationService.GetLocalizationString(ShellLocalizationKey.FirmwareDescription);
            var version = DFU_DeviceFoundEventArgs.VersionInfoBCDToString(_sufix.DeviceID);
            return string.Format(_localizationService.GetLocalizationString(ShellLocalizationKey.FirmwareDescription) + "{0}", version);
        }
        public IFirmware SelectedFirmware
        {
            get => _selectedFirmware;
            set
            {
                // Detaches from the previous firmware first, so only the current selection can
                // update SelectedDUFFile.
                if (_selectedFirmware != null)
                {
                    _selectedFirmware.PropertyChanged -= SelectedFirmwarePropertyChanged;
                }
                // SetProperty returns false when the value is unchanged. In that case the handler
                // just removed is reattached and nothing is reloaded.
                if (!SetProperty(ref _selectedFirmware, value)) { 
                    _selectedFirmware.PropertyChanged += SelectedFirmwarePropertyChanged;
                    return;
                }
                // Online firmware is looked up in _firmwareInfos by DeviceType. A file that is
                // already downloaded is used at once; otherwise a download starts, and the file
                // path is set on the firmware when it finishes.
                if (value is OnlineFirmware of)
                {
                    var firmwareInfo = _firmwareInfos[of.DeviceType];
                    if (firmwareInfo.IsDownloaded)
                    {
                        SelectedDUFFile = firmwareInfo.FileName;
                    }
                    else
                    {
                        DownloadFirmware(firmwareInfo, of);
                    }
                }
                else
                {
                    SelectedDUFFile = value.DFUFile;
                }
                // From here on, whenever the selected firmware raises PropertyChanged, its DFUFile
                // is copied into SelectedDUFFile.
                _selectedFirmware.PropertyChanged += SelectedFirmwarePropertyChanged;
            }
        }
        #endregion

        private void SelectedFirmwarePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SelectedDUFFile = _selectedFirmware.DFUFile;
        }

        /// <summary>
        /// Replaces the info dictionary and appends an OnlineFirmware only for device types not
        /// already listed, so a second call with the same keys adds nothing and existing entries
        /// are never removed. Each new entry starts with the downloaded file name, or an empty
        /// string if the file is not downloaded.
        /// </summary>
        public void UpdateAvailableFirmware(Dictionary<string,FirmwareInfo> firmwareInfos)
        {
            _firmwareInfos = firmwareInfos;
            foreach (var info in firmwareInfos.Where(i => !AvailableFirmware.OfType<OnlineFirmware>().Any(f => f.DeviceType == i.Key))) {
                AvailableFirmware.Add(new OnlineFirmware(info.Key) { DFUFile = info.Value.IsDownloaded ? info.Value.FileName : string.Empty });
            }
        }
        /// <summary>
        /// This method is async void, so failures are caught here: any exception is logged and
        /// reported with the failed message. The progress callback ignores its value and only
        /// reposts the progress message. ConfigureAwait(true) resumes on the captured context.
        /// IsDownloaded is checked afterwards whether or not an exception occurred.
        /// </summary>
        private async void DownloadFirmware(FirmwareInfo firmwareInfo, OnlineFirmware firmware)
        {
            var cts = new CancellationTokenSource();
            try
            {
                await firmwareInfo.Downlaod(cts.Token,p=>
                {
                    Status = _localizationService.GetLocalizationString(ShellLocalizationKey.DownloadFirmwareProgressMessage);
                }).ConfigureAwait(true);

                Status = _localizationService.GetLocalizationString(ShellLocalizationKey.DownloadFirmwareSucceededMessage);
            }
            catch (Exception e)
            {
                logger.Error(e, "Download {0} firmware from online failed.", firmware.DeviceType);
                Status = _localizationService.GetLocalizationString(ShellLocalizationKey.DownloadFirmwareFailedMessage);
            }
            if (firmwareInfo.IsDownloaded)
            {
                firmware.DFUFile = firmwareInfo.FileName;
            }
        }

        /// <summary>
        /// The commands are created before SelectedFirmware is assigned, because that assignment
        /// reaches the Sufix setter, which calls
        /// ListAvailableDevicesCommand.RaiseCanExecuteChanged. The initial LocalFirmware is both
        /// selected and listed, and its DFUFile is loaded through the SelectedFirmware setter.
        /// </summary>
        public FirmwareUpdateViewModel()
        {
            SelectDFUFileCommand = new DelegateCommand(SelectDFUFileCommandExecute, SelectDFUFileCommandCanExecute);
            ListAvailableDevicesCommand = new DelegateCommand(ListAvailableDevicesCommandExecute, ListAvailableDevicesCommandCanExecute);
            AbortListAvailableDevicesCommand = new DelegateCommand(AbortListAvailableDevicesCommandExecute, AbortListAvailableDevicesCommandCanExecute);
            WriteDFUToDevicesCommand = new DelegateCommand(WriteDFUToDevicesCommandExecute, WriteDFUToDevicesCommandCanExecute);
            SelectedFirmware = new LocalFirmware();
            AvailableFirmware.Add(SelectedFirmware);
            Status = _localizationService.GetLocalizationString(ShellLocalizationKey.DefaultStatusMessage);
        }

        private bool AbortWriteDFUToDevicesCommandCanExecute()
        {
            return _isWritingDFU;
        }

        public bool IsWritingDFU
        {
            get => _isWritingDFU;
            // Each change re-evaluates the write, list and file-selection commands, all of which
            // depend on this flag.
            set
            {
                SetProperty(ref _isWritingDFU, value);
                WriteDFUToDevicesCommand.RaiseCanExecuteChanged();
                ListAvailableDevicesCommand.RaiseCanExecuteChanged();
                SelectDFUFileCommand.RaiseCanExecuteChanged();
            }
        }

        private async void WriteDFUToDevicesCommandExecute()
        {
            // The checked devices are copied to an array before the worker starts, so later
            // changes to the checkboxes do not alter this run.
            var selectedDevice = AvailableDevices.Where(d => d.IsSelected).ToArray();
            IsWritingDFU = true;
            _cancellationTokenSource = new CancellationTokenSource();
            // For each device, the worker closes it via DeviceCloseEvent, registers it as a
            // planned disconnect, marks it Processing and loads it with a fresh DFU process. It
            // then blocks until Process_DownloadStatusChange signals. Cancellation is checked
            // before each device, and an OperationCanceledException ends the loop quietly.
            _writingDFUTask = Task.Run(() =>
            {
                try
                {
                    foreach (var device in selectedDevice)
                    {
                        _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                        _eventAggregator.GetEvent<DeviceCloseEvent>().Publish(device.DeviceName);
                        // While this field is set, Process_SearchProcessChange sends progress to
                        // this device's row instead of to the search progress.
                        _currentWritingDevice = device;
                        USBConnectionManager.GetInstance().AddPlannedDisconnectDevice(_currentWritingDevice.DeviceName);
                        device.Status = ProcessStatus.Processing;
                        var dfuProcess = CreateDFUProcess();
                        dfuProcess.LoadFileToDevice(device.FoundEventArgs);
                        _downloadStatusChangedEvent.WaitOne();
                        DisposeDFUProcess(dfuProcess);
                    }
                }
                catch (OperationCanceledException) { }
            }, _cancellationTokenSource.Token);

            // The await resumes on the calling context, where the current device is cleared and
            // IsWritingDFU is reset so the commands are enabled again.
            await _writingDFUTask;
            _currentWritingDevice = null;
            IsWritingDFU = false;
        }

        private bool WriteDFUToDevicesCommandCanExecute()
        {
            // Example: two devices checked, with no search and no write running, gives true; zero
            // devices checked gives false.
            return !_isSearchingDevices && _selectedDeviceCount != 0 && !_isWritingDFU;
        }

        private void AbortListAvailableDevicesCommandExecute()
        {
            // This is only enabled while a search is running, when _searchProcess holds the
            // process that ListAvailableDevicesCommandExecute created.
            _searchProcess.AbortDeviceSearch();
        }

        private bool AbortListAvailableDevicesCommandCanExecute()
        {
            return _isSearchingDevices;
        }

        /// <summary>
        /// The flag is stored directly, while the four CanExecuteChanged notifications go through
        /// Dispatcher.Invoke on the dispatcher captured at construction. This lets the setter be
        /// used from DFU event callbacks such as Process_SearchStatusChange.
        /// </summary>
        private bool IsSearchingDevices
        {
            get => _isSearchingDevices;
            set
            {
                _isSearchingDevices = value;
                _dispatcher.Invoke(new Action(() =>
                {
                    ListAvailableDevicesCommand.RaiseCanExecuteChanged();
                    SelectDFUFileCommand.RaiseCanExecuteChanged();
                    AbortListAvailableDevicesCommand.RaiseCanExecuteChanged();
                    WriteDFUToDevicesCommand.RaiseCanExecuteChanged();
                }));
            }
        }

        /// <summary>
        /// Requires _sufix, which ListAvailableDevicesCommandCanExecute ensures is not null; the
        /// search filters on the suffix's VendorID and ProductID. Process_SearchStatusChange
        /// disposes the search process once a final state arrives.
        /// </summary>
        private void ListAvailableDevicesCommandExecute()
        {
            IsSearchingDevices = true;
            _searchProcess = CreateDFUProcess();
            //清空上一次搜索到的设备并开始新的搜索
            ClearAvailableDevices();
            SearchStatus = ProcessStatus.Processing;
            _searchProcess.ListDevices(new List<ThorlabsDescriptorEntry> { new ThorlabsDescriptorEntry(_sufix.VendorID, _sufix.ProductID, 0) });
        }

        /// <summary>
        /// Each process uses the file path current at the time it is created and is wired to all
        /// five handlers. DisposeDFUProcess removes the same five handlers before disposing, so the
        /// two methods must be kept in step.
        /// </summary>
        private DFU_Process CreateDFUProcess()
        {
            var dfuProcess = new DFU_Process(_selectedDUFFile, false);
            dfuProcess.UserInteraction += Process_UserInteraction;
            dfuProcess.SearchStatusChange += Process_SearchStatusChange;
            dfuProcess.ProcessChange += Process_SearchProcessChange;
            dfuProcess.SearchDeviceFound += Process_SearchDeviceFound;
            dfuProcess.DownloadStatusChange += Process_DownloadStatusChange;
            return dfuProcess;
        }

        private void DisposeDFUProcess(DFU_Process process)
        {
            process.UserInteraction -= Process_UserInteraction;
            process.SearchStatusChange -= Process_SearchStatusChange;
            process.ProcessChange -= Process_SearchProcessChange;
            process.SearchDeviceFound -= Process_SearchDeviceFound;
            process.DownloadStatusChange -= Process_DownloadStatusChange;
            process.Dispose();
        }
        /// <summary>
        /// Returns false for every interaction type, including ACK_REBOOT.
        /// </summary>
        private bool Process_UserInteraction(object source, DFU_ProcessUserInteractionEventArgs e)
        {
            switch (e.Type)
            {
                case DFU_ProcessUserInteractionEventArgs.InteractionType.ACK_REBOOT:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each of these three states records the device's final status and releases the write
        /// loop. Any other state does not signal, which leaves the worker waiting.
        /// </summary>
        private void Process_DownloadStatusChange(object source, DFU_DownloadStatusEventArgs e)
        {
            switch (e.State)
            {
                case DFU_DownloadStatusEventArgs.DownloadState.DeviceDFU_NotSupported:
                    logger.Error(e.Ex, "");
                    _currentWritingDevice.Status = ProcessStatus.Error;
                    _downloadStatusChangedEvent.Set();
                    break;
                case DFU_DownloadStatusEventArgs.DownloadState.NoDeviceToLoad:
                    _currentWritingDevice.Status = ProcessStatus.Complete;
                    _downloadStatusChangedEvent.Set();
                    break;
                case DFU_DownloadStatusEventArgs.DownloadState.FailedToFindDevice:
                    _currentWritingDevice.Status = ProcessStatus.Normal;
                    _downloadStatusChangedEvent.Set();
                    break;
            }
        }

        /// <summary>
        /// Setting true or false checks or unchecks every device, and each change feeds back
        /// through Dsvm_PropertyChanged. Setting null, the mixed state, only updates the property.
        /// </summary>
        public bool? IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                SetProperty(ref _isAllSelected,value);
                if (value.HasValue)
                {
                    SetAllSelected(value.Value);
                }
            }
        }

        private void SetAllSelected(bool isSelected)
        {
            foreach(var device in AvailableDevices)
            {
                device.IsSelected = isSelected;
            }
        }
        /// <summary>
        /// Keeps _selectedDeviceCount in step with each device's IsSelected and derives the
        /// three-state header from it: with three devices, three checked gives true, zero gives
        /// false and two gives null. The field is written directly so the IsAllSelected setter does
        /// not loop over the devices again, and the change is then announced by name.
        /// </summary>
        private void Dsvm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DeviceSelectViewModel.IsSelected))
            {
                if ((sender as DeviceSelectViewModel).IsSelected)
                {
                    _selectedDeviceCount++;
                }
                else
                {
                    _selectedDeviceCount--;
                }

                if(_selectedDeviceCount == AvailableDevices.Count)
                {
                    _isAllSelected = true;
                }
                else if (_selectedDeviceCount == 0){
                    _isAllSelected = false;
                }
                else
                {
                    _isAllSelected = null;
                }
                OnPropertyChanged("IsAllSelected");
                WriteDFUToDevicesCommand.RaiseCanExecuteChanged();

            }

        }
        private void Process_SearchDeviceFound(object source, DFU_DeviceFoundEventArgs e)
        {
            // Runs for each device the search reports. Each row starts unchecked with Normal
            // status and keeps the event args, which are passed to LoadFileToDevice later. The row
            // is added through the dispatcher captured at construction.
            var dsvm = new DeviceSelectViewModel { DeviceName = e.Serial, Version = DFU_DeviceFoundEventArgs.VersionInfoBCDToString(e.VersBCD), Status = ProcessStatus.Normal ,FoundEventArgs= e,};
            dsvm.PropertyChanged += Dsvm_PropertyChanged;
            _dispatcher.Invoke(new Action(()=> { AvailableDevices.Add(dsvm); }));
        }

        public int SearchProgressPercentage
        {
            get => _searchProgressPercentage;
            set=> SetProperty(ref _searchProgressPercentage, value);
        }

        /// <summary>
        /// One handler serves both cases: while a write is running, progress belongs to the device
        /// being written; otherwise it belongs to the search.
        /// </summary>
        private void Process_SearchProcessChange(object source, ProgressChangedEventArgs e)
        {
            if (_currentWritingDevice != null)
            {
                _currentWritingDevice.ProgressPercentage = e.ProgressPercentage;
            }
            else
            {
                SearchProgressPercentage = e.ProgressPercentage;
            }
        }

        public ProcessStatus SearchStatus
        {
            get => _searchStatus;
            set {
                SetProperty(ref _searchStatus, value);
            }
        }

        /// <summary>
        /// Each final state ends the search, sets SearchStatus to Error, Normal or Complete, and
        /// disposes _searchProcess. Only NoDevicesFound logs e.Ex.
        /// </summary>
        private void Process_SearchStatusChange(object source, DFU_SearchStatusEventArgs e)
        {
            switch (e.State)
            {
                case DFU_SearchStatusEventArgs.SearchState.NoDevicesFound:
                    logger.Error(e.Ex, "Something went wrong when searching the available devices");
                    System.Diagnostics.Trace.WriteLine(e.Ex.ToString());
                    IsSearchingDevices = false;
                    SearchStatus = ProcessStatus.Error;
                    DisposeDFUProcess(_searchProcess);
                    break;
                case DFU_SearchStatusEventArgs.SearchState.SomeDevicesFound:
                    SearchStatus = ProcessStatus.Normal;
                    IsSearchingDevices = false;
                    DisposeDFUProcess(_searchProcess);
                    break;
                case DFU_SearchStatusEventArgs.SearchState.DevicesFound:
                    SearchStatus = ProcessStatus.Complete;
                    IsSearchingDevices = false;
                    DisposeDFUProcess(_searchProcess);
                    break;

            }


        }

        private bool ListAvailableDevicesCommandCanExecute()
        {
            //可搜索的条件有
            //1.DFU文件有效
            //2.现在不再搜索状态
            //3.现在不处于写入状态
            return (_sufix != null) && !(_isSearchingDevices||_isWritingDFU);
        }

        private void SelectDFUFileCommandExecute()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Firmware file|*.dfu"
            };
            // The chosen path is stored only when the selected firmware is local. If online
            // firmware is selected, the dialog result is discarded.
            if (dialog.ShowDialog() == true)
            {
                if (_selectedFirmware is LocalFirmware lf)
                {
                    lf.DFUFile = dialog.FileName;
                }
            }
        }

        private bool SelectDFUFileCommandCanExecute()
        {
            //可以切换固件的条件还有
            //1.现在不再搜索状态
            //2.现在不处于写入状态
            return !(_isSearchingDevices || _isWritingDFU);
        }

        /// <summary>
        /// Listing depends on a non-null suffix, so each change re-evaluates
        /// ListAvailableDevicesCommand through the dispatcher captured at construction.
        /// </summary>
        private DFU_Sufix Sufix
        {
            get => _sufix;
            set
            {
                _sufix = value;
                _dispatcher.Invoke(ListAvailableDevicesCommand.RaiseCanExecuteChanged);
            }
        }
        //当DFU改变通知，更换当前选择的文件
        private void OnSelectedDFUFileChanged()
        {
            DFU_File dfu = null;
            try
            {
                dfu = new DFU_File(_selectedDUFFile, false);
                Sufix = dfu.ReadSufix();
                ClearAvailableDevices();//清空可用的设备
            }
            catch (Exception e)
            {
                logger.Error(e, "The selected DFU file looks broken.");
                Sufix = null;
            }
            finally
            {
                if (dfu != null)
                {
                    dfu.Close();
                }
            }
            Status = GetDFUVersion();
        }
        //清空当前选择的，已找到的设备
        private void ClearAvailableDevices()
        {

            foreach (var device in AvailableDevices)
            {
                device.PropertyChanged -= Dsvm_PropertyChanged;
                
            }
            AvailableDevices.Clear();
            _selectedDeviceCount = 0;

            IsAllSelected = false;
        }
    }

    /// <summary>
    /// One row of the device list. The parent view model tracks its IsSelected, and FoundEventArgs
    /// is handed back to the DFU process when writing.
    /// </summary>
    public class DeviceSelectViewModel : BindableBase
    {
        private string _deviceName;
        private bool _isSelected;
        private string _version;
        private ProcessStatus _status;
        private double _progressPercentage;

        public string DeviceName
        {
            get => _deviceName;
            set => SetProperty(ref _deviceName, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        public string Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }
        public ProcessStatus Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
        public double ProgressPercentage
        {
            get => _progressPercentage;
            set => SetProperty(ref _progressPercentage, value);
        }
        public DFU_DeviceFoundEventArgs FoundEventArgs { get; set; }
    }
}
