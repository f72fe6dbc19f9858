using System.Windows;
using Microsoft.Win32;


namespace MelleVex.Share.Services
{
    /// <summary>
    /// opened window object
    /// </summary>
    public class OpenedWindow : IOpenedObject
    {
        /// <summary>
        /// window object
        /// </summary>
        private Window _window;


        public string SerialNumber { get; private set; }


        public OpenedWindow(string sn, Window window)
        {
            SerialNumber = sn;
            _window = window;
        }


        public void OnRegistered(IOpenedWindowManagementService service)
        {
            // Unregisters on every close, including user-initiated ones, so the service drops
            // closed windows whatever closed them.
            _window.Closed += (s, e) =>
            {
                service.UnregisterOpenedObject(SerialNumber);
            };
        }


        /// <summary>
        /// Close the window
        /// </summary>
        public void Close()
        {
            _window.Close();
        }
    }


    /// <summary>
    /// Opened file dialog object
    /// </summary>
    public class OpenedDialog : IOpenedObject
    {
        private FileDialog _dialog;

        public string SerialNumber { get; private set; }

        public OpenedDialog(string sn, FileDialog dialog)
        {
            SerialNumber = sn;
            _dialog = dialog;
        }


        /// <summary>
        /// Close the dialog
        /// </summary>
        public void Close()
        {
            // DialogCloser enumerates only the dispatcher thread's windows and closes every
            // matching one there, not just _dialog.
            Application.Current.Dispatcher.Invoke(() =>
                {
                    DialogCloser.Close();  //must execute by the main thread...
                });
        }

        /// <summary>
        /// Nothing here unregisters this entry when the dialog closes.
        /// </summary>
        public void OnRegistered(IOpenedWindowManagementService service)
        {
            //nothing
        }
    }
}
