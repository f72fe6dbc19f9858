using MelleVex.Share.Interfaces;

namespace Thorlabs.PluginInterfaces
{
    /// <summary>
    /// Data a plug-in gives about its device.
    /// </summary>
    public interface IDeviceData
    {
    }

    public interface IPlugin
    {
        IDeviceData GetDeviceData();
    }

    /// <summary>
    /// The views of a plug-in; each call returns the same instance.
    /// </summary>
    public interface IPluginUI
    {
        object GetTopView();
        object GetMainView();
    }

    /// <summary>
    /// The plug-in of one device: its controller, its views and its data.
    /// </summary>
    public abstract class DevicePlugin : IPlugin
    {
        public abstract IPluginController GetControler();
        public abstract IPluginUI GetPluginUI();
        public abstract IDeviceData GetDeviceData();
    }
}
