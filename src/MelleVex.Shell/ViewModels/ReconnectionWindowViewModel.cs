/*
 * Runs a background loop that keeps retrying lost device connections and shows its progress in a
 * bindable list. AddReconnectionDevice builds a ReconnectionDevice from the stored device details
 * and starts the loop if none is running. Once a loop is running, new devices wait in a queue
 * until the end of a pass. Each pass tries every device once on the dispatcher thread, then drops
 * devices that reconnected or were cancelled. The loop ends when the list is empty or
 * StopReconnection cancels it. Its final step either raises ReconnectionOverEvent or starts a new
 * loop for devices that arrived late.
 */
using NLog;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using MelleVex.Shell.Model;
using MelleVex.Share.Interfaces;
using MelleVex.Share.Services;
using CommonServiceLocator;
using MelleVex.Share.Events;

namespace MelleVex.Shell.ViewModels {
    public class ReconnectionWindowViewModel:BindableBase {
        private CommonServices _services = CommonServices.GetInstance();
        /// <summary>
        /// Captured on the constructing thread, so every change to ReconnectionDevices and every
        /// Reconnect call is marshalled back to that thread.
        /// </summary>
        private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private IEventAggregator _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
        private IOpenedWindowManagementService _owmService = ServiceLocator.Current.GetInstance<IOpenedWindowManagementService>();
        public ObservableCollection<ReconnectionDevice> ReconnectionDevices { get; } = new ObservableCollection<ReconnectionDevice>();
        /// <summary>
        /// Holds devices added while a loop is running; the loop moves them into
        /// ReconnectionDevices at the end of a pass, after it has finished enumerating the list.
        /// </summary>
        private BlockingCollection<ReconnectionDevice> _addedReconnectionDevices = new BlockingCollection<ReconnectionDevice>();
        public ICommand CancelAllCommand { get; private set; }

        private Task _reconnectionTask;
        private CancellationTokenSource _reconnectionTaskCancellationTokenSource;
        /// <summary>
        /// Serial numbers waiting here are matched without regard to case and marked as cancelled
        /// at the start of the next pass.
        /// </summary>
        private BlockingCollection<string> _manuallyClosedDevices = new BlockingCollection<string>();

        public event EventHandler ReconnectionOverEvent;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public ReconnectionWindowViewModel() {
            CancelAllCommand = new DelegateCommand(CancelAllCommandExecute);
        }
        /// <summary>
        /// Stops a second click from starting another stop-and-close while the first is still
        /// awaiting.
        /// </summary>
        private bool _isCancelAllCommandExecuting = false;
        private async void CancelAllCommandExecute() {
            if (_isCancelAllCommandExecuting) return;
            _isCancelAllCommandExecuting = true;
            // StopReconnection blocks in Wait while the loop's last step runs through the
            // dispatcher, so the stop and the DeviceCloseEvent publishing run on a pool thread.
            await Task.Run(() => {
                StopReconnection();
                foreach (var d in ReconnectionDevices) {
                    _eventAggregator.GetEvent<DeviceCloseEvent>().Publish(d.SerialNumber);
                }
            });
            // Runs after the await, once the loop has stopped and a close event has been published
            // for each listed device.
            ReconnectionDevices.Clear();
            _isCancelAllCommandExecuting = false;
        }
        public void AddReconnectionDevice(string serialNumber) {
            // The device's window is closed first, and this happens even when no details are found
            // for the serial number.
            _owmService.CloseWindow(serialNumber);

            DeviceDetail deviceInfo = _services.GetDeviceInfo(serialNumber);
            if (deviceInfo == null) return;
            IPluginController plugin = deviceInfo.Plugin.GetControler();
            ReconnectionDevice reconnectionDevice = new ReconnectionDevice(deviceInfo.SerialNumber, deviceInfo.FriendlyName,
                deviceInfo.Product, plugin, deviceInfo.Port);
            // With no loop running, nothing is enumerating the list, so the device can go straight
            // in; otherwise it is queued to keep the running pass's enumeration intact.
            if (_reconnectionTask == null) {
                _dispatcher.Invoke(() => ReconnectionDevices.Add(reconnectionDevice));
            } else {
                _addedReconnectionDevices.Add(reconnectionDevice);
            }

            // Does nothing if a loop is already running; the queued device is picked up by that
            // loop.
            StartReconnection();
        }
        private void ReconnectionProcess() {
            try {
                List<ReconnectionDevice> reconnectedDevices = new List<ReconnectionDevice>();
                List<ReconnectionDevice> canceledDevices = new List<ReconnectionDevice>();
                // For example, with devices A and B where only A answers: pass one removes A and
                // raises B's ReconnectionTime to 1, and later passes retry only B until it answers
                // or is cancelled.
                while (ReconnectionDevices.Count != 0) {
                    reconnectedDevices.Clear();
                    // Waits one second before every pass, including the first, so each attempt
                    // comes at least a second after the previous one.
                    Thread.Sleep(1000);

                    string sn;
                    while (_manuallyClosedDevices.TryTake(out sn)) {
                        var reconnectionDevice = ReconnectionDevices.FirstOrDefault(d => d.SerialNumber.ToLower() == sn.ToLower());
                        if (reconnectionDevice != null) {
                            reconnectionDevice.IsManuallyCanceled = true;
                        }
                    }

                    // Removals are deferred to the lists below because changing an
                    // ObservableCollection while enumerating it throws InvalidOperationException.
                    foreach (var device in ReconnectionDevices) {
                        if (device.IsManuallyCanceled) {
                            canceledDevices.Add(device);
                        } else {
                            bool isReconnected = false;
                            _dispatcher.Invoke(() => {
                                isReconnected = device.Reconnect();
                            });
                            if (isReconnected) {
                                reconnectedDevices.Add(device);
                            }
                            // Cancellation is checked after every attempt, so a stop waits for at
                            // most the attempt in progress.
                            _reconnectionTaskCancellationTokenSource.Token.ThrowIfCancellationRequested();
                        }
                    }
                    // A cancelled device leaves the list and is announced through
                    // DeviceCloseEvent. A reconnected device below is only removed.
                    foreach (var device in canceledDevices) {
                        _dispatcher.Invoke(() => ReconnectionDevices.Remove(device));
                        _eventAggregator.GetEvent<DeviceCloseEvent>().Publish(device.SerialNumber);
                    }
                    foreach (var device in reconnectedDevices) {
                        _dispatcher.Invoke(() => ReconnectionDevices.Remove(device));
                        _reconnectionTaskCancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                    reconnectedDevices.Clear();
                    canceledDevices.Clear();

                    _dispatcher.Invoke(() => {
                        ReconnectionDevice di;
                        while (_addedReconnectionDevices.TryTake(out di)) {
                            ReconnectionDevices.Add(di);
                        }
                    });
                }
            } catch (OperationCanceledException) {
                return;
            } catch (Exception ex) {
                // Any other failure is logged and ends the loop. The finally block then handles
                // any queued devices as usual.
                logger.Error(ex.ToString());
            } finally {
                // Clearing the task and token source lets a later StartReconnection start a new
                // loop. They are cleared on the dispatcher thread, which adds devices and stops the
                // loop, so neither sees them half cleared. A device queued after the last pass
                // starts the next loop; otherwise ReconnectionOverEvent is raised, also on
                // cancellation.
                _dispatcher.Invoke(() => {
                    // Read before Dispose because the source can no longer be queried afterwards.
                    bool isCanceled = _reconnectionTaskCancellationTokenSource.IsCancellationRequested;
                    _reconnectionTask = null;
                    _reconnectionTaskCancellationTokenSource.Dispose();
                    _reconnectionTaskCancellationTokenSource = null;
                    if (isCanceled || _addedReconnectionDevices.Count == 0) {
                        ReconnectionOverEvent?.Invoke(this, new EventArgs());
                    } else {
                        ReconnectionDevice di;
                        while (_addedReconnectionDevices.TryTake(out di)) {
                            ReconnectionDevices.Add(di);
                        }
                        StartReconnection();
                    }
                });
            }
        }
        /// <summary>
        /// The token source is created before the task so the loop never sees it unset.
        /// </summary>
        private void StartReconnection() {
            if (_reconnectionTask != null) return;
            _reconnectionTaskCancellationTokenSource = new CancellationTokenSource();
            // Started without the token, so the loop always runs and clears its fields at the end.
            _reconnectionTask = Task.Run(() => {
                ReconnectionProcess();
            });
        }
        private void StopReconnection() {
            Task reconnectionTask = null;
            // Read and cancelled on the dispatcher thread, where the loop clears them.
            _dispatcher.Invoke(() => {
                if(_reconnectionTaskCancellationTokenSource != null) {
                    _reconnectionTaskCancellationTokenSource.Cancel();
                }
                reconnectionTask = _reconnectionTask;
            });

            if (reconnectionTask != null) {
                // Blocks until the loop has run its finally block, so the fields are cleared when
                // this returns.
                reconnectionTask.Wait();
            }
        }

        /// <summary>
        /// Only sets the flag. On the next pass, the loop removes the device and publishes
        /// DeviceCloseEvent for it, and a serial number not in the list is ignored.
        /// </summary>
        public void ManualCancel(string sn) {
            var reconnectionDevice = ReconnectionDevices.FirstOrDefault(r => r.SerialNumber.ToLower() == sn.ToLower());
            if (reconnectionDevice != null) {
                reconnectionDevice.IsManuallyCanceled = true;
            }
        }
    }
    /// <summary>
    /// One device in the reconnection list, with the plugin controller used to retry it and a count
    /// of attempts shown in the view.
    /// </summary>
    public class ReconnectionDevice:BindableBase {
        public string DeviceType { get; }
        public string SerialNumber { get; }
        public string FriendlyName { get; }
        public uint ReconnectionTime { get; private set; }
        private IPluginController _pluginController;
        private string _connectStr;
        public bool IsManuallyCanceled { get; set; } = false;
        public ReconnectionDevice(string serialNumber,string friendlyName,string deviceType,IPluginController pluginControler,string port) {
            SerialNumber = serialNumber;
            FriendlyName = friendlyName;
            DeviceType = deviceType;
            _pluginController = pluginControler;
            _connectStr = port;
            CancelReconnectionCommand = new DelegateCommand(CancelReconnectionCommandExecute);
        }
        /// <summary>
        /// Calls Disconnect then Reconnect on the controller. Any exception from either call counts
        /// as failure, and the attempt counter rises either way, raising a change notice so the
        /// view shows the new count.
        /// </summary>
        public bool Reconnect() {
            try {
                _pluginController.Disconnect();
                _pluginController.Reconnect();
                return true;
            } catch (Exception) {
                return false;
            } finally {
                ReconnectionTime++;
                OnPropertyChanged(nameof(ReconnectionTime));
            }
        }
        public ICommand CancelReconnectionCommand { get; private set; }
        /// <summary>
        /// Has the same effect as ManualCancel, acting on this device only.
        /// </summary>
        private void CancelReconnectionCommandExecute() {
            IsManuallyCanceled = true;
        }
    }
}
