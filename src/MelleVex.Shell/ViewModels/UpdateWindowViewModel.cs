/*
 * Shows this program's version, checks an update server through SoftwareUpdateService and enables
 * downloading when a newer version is reported. The server address comes from the "UpdateUri"
 * application setting. The refresh command turns itself off during a check and forwards firmware
 * details to FirmwareUpdateViewModel. The download command stays disabled until a check reports a
 * new version.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Windows;
using System.Configuration;
using System.Reflection;
using System.Runtime.Serialization.Json;
using MelleVex.Shell.Localization;

using MelleVex.Share.Services;

namespace MelleVex.Shell.ViewModels {
    public class UpdateWindowViewModel : BindableBase {
        private SoftwareUpdateService _updateService = null;
        private string _currentVersion;
        public string CurrentVersion { get { return _currentVersion; } set { SetProperty(ref _currentVersion, value); } }
        private string _latestVersion;
        public string LatestVersion { get { return _latestVersion; } set { SetProperty(ref _latestVersion, value); } }
        private string _updateUri;
        public string UpdateUri { get { return _updateUri; } set { SetProperty(ref _updateUri, value); } }
        public DelegateCommand RefreshCommand { get; private set; }
        public DelegateCommand DownloadCommand { get; private set; }

        public FirmwareUpdateViewModel FirmwareUpdateViewModel { get; } = new FirmwareUpdateViewModel();

        public UpdateWindowViewModel() {
            RefreshCommand = new DelegateCommand(RefreshCommandExecute, RefreshCommandCanExecute);
            DownloadCommand = new DelegateCommand(DownloadCommandExecute, DownloadCommandCanExecute);
            AppSettingsReader reader = new AppSettingsReader();
            // The version of this program's own assembly, melleVex.exe.
            CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // AppSettingsReader.GetValue throws if the key is absent, so the "UpdateUri" setting
            // must be configured.
            UpdateUri = (string)reader.GetValue("UpdateUri", typeof(string));

            _updateService = new SoftwareUpdateService(CurrentVersion, UpdateUri);
        }


        private ShellLocalizationKey _softwareStatus = ShellLocalizationKey.Blank;
        public ShellLocalizationKey SoftwareStatus { get { return _softwareStatus; } set { SetProperty(ref _softwareStatus, value); } }

        /// <summary>
        /// Starts false, so downloading needs a successful check that found a newer version.
        /// </summary>
        private bool _downloadCanExecute = false;
        private bool _refreshCanExecute = true;
        /// <summary>
        /// Refresh is disabled for the whole await, so only one check runs at a time.
        /// </summary>
        private async void RefreshCommandExecute() {
            _refreshCanExecute = false;
            RefreshCommand.RaiseCanExecuteChanged();
            try {
                await _updateService.CheckInfoFromServer();
            } catch (Exception) {
                // On failure, only the status and the refresh button change. The download flag and
                // the shown latest version keep their earlier values.
                SoftwareStatus = ShellLocalizationKey.VersionNotFound;
                _refreshCanExecute = true;
                RefreshCommand.RaiseCanExecuteChanged();
                return;
            }
            if (_updateService.IsNewVersionAvailable) {
                SoftwareStatus = ShellLocalizationKey.CanUpdate;
                _downloadCanExecute = true;
            } else {
                SoftwareStatus = ShellLocalizationKey.UpToDate;
                _downloadCanExecute = false;
            }
            LatestVersion = _updateService.LatestVersion;
            // Firmware details are forwarded only after a successful check.
            FirmwareUpdateViewModel.UpdateAvailableFirmware(_updateService.FirmwareInfos);
            DownloadCommand.RaiseCanExecuteChanged();
            _refreshCanExecute = true;
            RefreshCommand.RaiseCanExecuteChanged();
        }
        private bool RefreshCommandCanExecute() {
            return _refreshCanExecute;
        }
        private void DownloadCommandExecute() {
            _updateService.DownloadUpdate();
        }
        private bool DownloadCommandCanExecute() {
            return _downloadCanExecute;
        }
    }
}
