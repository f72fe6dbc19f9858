using System.Collections.Generic;
using MelleVex.Share.Common;

namespace MelleVex.Share.Interfaces
{
    /// <summary>
    /// The shell's device services.
    /// </summary>
    public interface ICommonServices
    {
    }

    /// <summary>
    /// A device as the shell lists it.
    /// </summary>
    public interface IDeviceDetail
    {
    }

    /// <summary>
    /// Entry of a plug-in module: lists the devices the plug-in serves.
    /// </summary>
    public interface IPluginEntry
    {
        IEnumerable<Device> GetAvailableDevices();
    }

    /// <summary>
    /// Opens and closes the device of a plug-in. Connect, Disconnect and Reconnect throw on
    /// failure; Reconnect reopens the port of the last Connect.
    /// </summary>
    public interface IPluginController
    {
        void Connect(string port);
        void Disconnect();
        void Reconnect();
        void Close();
    }
}
