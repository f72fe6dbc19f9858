/*
 * Shows one reconnection window, owned by the main window, whenever a device-disconnected event
 * arrives, and passes each disconnected serial number to a single shared view model. The static
 * constructor builds the sole instance, whose Init subscribes through the event aggregator, so the
 * service locator must be configured before the class is first touched. The window closes when the
 * view model raises its reconnection-over event.
 */
using CommonServiceLocator;
using Prism.Events;
using System;
using System.Windows;
using MelleVex.Shell.ViewModels;
using MelleVex.Shell.Views;
using MelleVex.Share.Events;

namespace MelleVex.Shell.Util
{
    public class ReconnectionManager
    {
        private static ReconnectionManager _instance;
        private ReconnectionWindow win;
        private ReconnectionWindowViewModel viewModel;

        private ReconnectionManager()
        {
            Init();
        }

        static ReconnectionManager() {
            _instance = new ReconnectionManager();
        }
        public static ReconnectionManager GetInstaince()
        {
            return _instance;
        }

        private void Init()
        {
            viewModel = new ReconnectionWindowViewModel();
            viewModel.ReconnectionOverEvent += DialogViewModel_ReconnectionOverEvent;
            var eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
            eventAggregator.GetEvent<DeviceDisconnectedEvent>().Subscribe(OnDeviceDisconnected);
        }

        private void DialogViewModel_ReconnectionOverEvent(object sender, EventArgs e)
        {
            win.Close();
        }

        private void OnDeviceDisconnected(DisconnectEventArgs args)
        {
            // A closed window is no longer loaded, so a fresh one is built and bound to the same
            // view model; while one is open, further devices join it.
            if (win == null || !win.IsLoaded)
            {
                win = new ReconnectionWindow();
                win.Owner = Application.Current.MainWindow;
                win.DataContext = viewModel;
                win.Show();
            }
            viewModel.AddReconnectionDevice(args.DeviceSerialNumber);
        }

        /// <summary>
        /// Forwards the serial number to the shared view model.
        /// </summary>
        public void ManualCancel(string sn)
        {
            viewModel.ManualCancel(sn);
        }
    }
}
