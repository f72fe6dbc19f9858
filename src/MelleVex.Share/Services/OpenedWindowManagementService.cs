using System.Collections.Generic;
using System.Windows;
using Prism.Mvvm;


namespace MelleVex.Share.Services
{
    /// <summary>
    /// Service for managing all the opened object.
    /// Only the extended window, extended view, and the dialog can be registraed to be managed by the service
    /// </summary>
    public class OpenedWindowManagementService : IOpenedWindowManagementService
    {
        private Dictionary<string, IOpenedObject> _dic = new Dictionary<string, IOpenedObject>();
        /// <summary>
        /// Close the window
        /// </summary>
        /// <param name="serialNumber"> The serial number</param>
        public void CloseWindow(string serialNumber)
        {
            IOpenedObject window;
            _dic.TryGetValue(serialNumber, out window);
            if (window != null) window.Close();
        }



        /// <summary>
        /// Register the window
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="obj"></param>
        public void RegisterOpenedObject(string serialNumber, IOpenedObject obj)
        {
            _dic[serialNumber] = obj;
            obj.OnRegistered(this);
        }


        /// <summary>
        /// Unregister the window
        /// </summary>
        /// <param name="serialNumber"></param>
        public void UnregisterOpenedObject(string serialNumber)
        {
            _dic.Remove(serialNumber);
        }
    }
}
