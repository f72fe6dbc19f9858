using System;
using System.IO;

namespace MelleVex.Share.Services
{
    /// <summary>
    /// A window or dialog opened for a device, closed when the device goes away.
    /// </summary>
    public interface IOpenedObject
    {
        string SerialNumber { get; }
        void Close();
        void OnRegistered(IOpenedWindowManagementService service);
    }

    public interface IOpenedWindowManagementService
    {
        void CloseWindow(string serialNumber);
        void RegisterOpenedObject(string serialNumber, IOpenedObject obj);
        void UnregisterOpenedObject(string serialNumber);
    }

    public enum KnownFolder
    {
        PublicDownloads
    }

    public static class KnownFolders
    {
        /// <summary>
        /// The path of a known folder, without a trailing separator. Public Downloads is
        /// %PUBLIC%\Downloads.
        /// </summary>
        public static string GetPath(KnownFolder folder)
            => Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Downloads");
    }
}
