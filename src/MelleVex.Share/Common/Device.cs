using System;
using Prism.Events;
using Thorlabs.PluginInterfaces;

namespace MelleVex.Share.Common
{
    /// <summary>
    /// A device that a plug-in entry found: what the shell lists, and the factory of its plug-in.
    /// </summary>
    public abstract class Device
    {
        public string Product { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// What the controller's Connect is given, e.g. the instrument's resource name.
        /// </summary>
        public string Port { get; set; }

        public abstract DevicePlugin CreatePlugin();
    }

    public class ModuleLoadedEventArgs
    {
        /// <summary>
        /// A type implementing IPluginEntry, with a public parameterless constructor.
        /// </summary>
        public Type PluginEntryType { get; set; }
    }

    /// <summary>
    /// Published by each plug-in module when it is loaded.
    /// </summary>
    public class ModuleLoadedEvent : PubSubEvent<ModuleLoadedEventArgs>
    {
    }
}
