/*
 * Lets the user tick devices to connect or disconnect and edit their friendly names on a separate
 * editable list, then applies the differences on confirm. Refresh builds the editable list from
 * GetAllDevicesInfos through Clone() and keeps the live DeviceDetails beside it. Every change on
 * an editable item recomputes the three-state "select all" box. Confirm compares the two lists
 * index by index to connect, disconnect and rename devices, then fixes up which device is
 * selected.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using MelleVex.Shell.Localization;
using MelleVex.Shell.Model;
using MelleVex.Share.Controls;
using MelleVex.Share.Interfaces;

namespace MelleVex.Shell.ViewModels {
    public class SelectDeviceWindowViewModel:BindableBase {
        private static ShellLocalizationService _localizationService = ShellLocalizationService.GetInstance();

        private CommonServices commonServices = CommonServices.GetInstance();

        private ObservableCollection<DeviceDetail> _tempDeviceInfos;
        private ObservableCollection<DeviceDetail> _actualDeviceInfos;

        public ICommand RefreshCommand { get; set; }
        public ICommand ConfirmCommand { get; set; }

        private bool? _isAllSelected = null;
        /// <summary>
        /// Setting true or false ticks or unticks every device, and each change triggers
        /// Di_PropertyChanged to recompute the value. Setting null leaves the devices unchanged.
        /// </summary>
        public bool? IsAllSelected {
            get {
                return _isAllSelected;
            }
            set {
                SetProperty(ref _isAllSelected, value);
                if (value != null) {
                    foreach (DeviceDetail d in _tempDeviceInfos) {
                        d.IsConnected = value.Value;
                    }
                }
            }
        }

        public ObservableCollection<DeviceDetail> DeviceInfos {
            get {
                return _tempDeviceInfos;
            }
            set {
                SetProperty(ref _tempDeviceInfos, value);
            }
        }
        public SelectDeviceWindowViewModel() {
            RefreshCommand = new DelegateCommand(RefreshCommandExecute);
            ConfirmCommand = new DelegateCommand(ConfirmCommandExecute);

            RefreshCommandExecute();
        }

        private void RefreshCommandExecute() {
            // The backing field is set directly, so the change notice for DeviceInfos is raised by
            // hand a few lines below.
            _tempDeviceInfos = new ObservableCollection<DeviceDetail>(commonServices.GetAllDevicesInfos().Select(di => di.Clone()));
            foreach (DeviceDetail di in _tempDeviceInfos) {
                di.PropertyChanged += Di_PropertyChanged;
            }

            _actualDeviceInfos = new ObservableCollection<DeviceDetail>(commonServices.DeviceDetails);

            OnPropertyChanged(nameof(DeviceInfos));
            // Called once by hand so the box matches the freshly loaded ticks before any item
            // changes.
            Di_PropertyChanged(null, null);
        }
        /// <summary>
        /// For example, two of three ticked gives null, and three of three gives true. An empty
        /// list gives false, because the zero check comes first.
        /// </summary>
        private void Di_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            int checkedCount = 0;
            foreach (DeviceDetail di in _tempDeviceInfos.Where(di => di.IsConnected)) checkedCount++;
            if (checkedCount == 0)
                IsAllSelected = false;
            else if (checkedCount == _tempDeviceInfos.Count)
                IsAllSelected = true;
            else
                IsAllSelected = null;
        }
        /// <summary>
        /// Items are paired by index, so both lists must hold the same devices in the same order
        /// and the editable list must not be longer.
        /// </summary>
        private void ConfirmCommandExecute() {
            int len = _tempDeviceInfos.Count;
            List<string> connectFailedHints = new List<string>();
            DeviceDetail deviceDetail = null;
            // connectedCount counts successful new connections, and deviceDetail holds the last one.
            int connectedCount = 0;
            for (int i = 0; i < len; i++) {
                // Only a change from the live state triggers an action, so unchanged devices are
                // neither reconnected nor disconnected.
                if (_tempDeviceInfos[i].IsConnected != _actualDeviceInfos[i].IsConnected) {
                    if (_tempDeviceInfos[i].IsConnected) {
                        if (commonServices.ConnectDevice(_tempDeviceInfos[i].SerialNumber) == false) {
                            // An empty friendly name falls back to the serial number in the
                            // failure message.
                            string name = string.IsNullOrEmpty(_tempDeviceInfos[i].FriendlyName)?_tempDeviceInfos[i].SerialNumber:_tempDeviceInfos[i].FriendlyName;
                            connectFailedHints.Add(string.Format(_localizationService.GetLocalizationString(ShellLocalizationKey.ConnectFailed),name));
                        } else {
                            connectedCount++;
                            deviceDetail = _actualDeviceInfos[i];
                        }
                    } else {
                        commonServices.DisconnectDevice(_tempDeviceInfos[i].SerialNumber);
                    }
                }
                if (_tempDeviceInfos[i].FriendlyName != _actualDeviceInfos[i].FriendlyName) {
                    commonServices.UpdateFriendlyName(_tempDeviceInfos[i].SerialNumber, _tempDeviceInfos[i].FriendlyName);
                }
            }
            // If devices exist but none is selected, the first one is selected.
            if (commonServices.DeviceDetails.Count != 0) {
                if (commonServices.DeviceDetails.All(d => d.IsSelected == false)) {
                    commonServices.DeviceDetails[0].IsSelected = true;
                }
            }
            if(connectFailedHints.Count() != 0) {
                MessageBox.Show(string.Join("\n", connectFailedHints),
                    _localizationService.GetLocalizationString(ShellLocalizationKey.Warning));
            }
            // When exactly one device connected, it becomes the only selected device. With two or
            // more, the selection is left as the step above set it.
            if(connectedCount == 1) {
                foreach (DeviceDetail di in _actualDeviceInfos) {
                    di.IsSelected = false;
                }
                deviceDetail.IsSelected = true;
            }
        }
    }
}
