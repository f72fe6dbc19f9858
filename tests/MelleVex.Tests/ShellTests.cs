/*
 * Tests the shell's device bookkeeping in CommonServices: friendly names kept in the settings,
 * merging one device scan into the next, and removing a device whose connect call throws.
 * TestServices makes itself the ServiceLocator provider from its static constructor and answers
 * every request with one shared EventAggregator, so CommonServices and the tests use the same
 * aggregator. Services builds a CommonServices through its non-public constructor and publishes a
 * ModuleLoadedEvent that names Entry. It then fills Entry.Available, so each scan returns the
 * devices in that static list, which a test can replace between scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;
using MelleVex.Share.Common;
using MelleVex.Share.Interfaces;
using MelleVex.Shell.Model;
using MelleVex.Shell.Properties;
using Prism.Events;
using Thorlabs.PluginInterfaces;
using Xunit;

namespace MelleVex.Tests
{
    /// <summary>
    /// The one event aggregator of the tests, served by ServiceLocator as the program's start serves it.
    /// </summary>
    public class TestServices : ServiceLocatorImplBase
    {
        /// <summary>
        /// Static, so every CommonServices built in the process resolves this same instance.
        /// </summary>
        public static readonly EventAggregator Events = new EventAggregator();

        /// <summary>
        /// Runs before the first use of any static member, so TestServices is the provider before
        /// any service asks ServiceLocator for anything.
        /// </summary>
        static TestServices() => ServiceLocator.SetLocatorProvider(() => new TestServices());

        /// <summary>
        /// Its body is empty; calling it only makes sure the static constructor has run.
        /// </summary>
        public static void Use() { }

        /// <summary>
        /// Ignores the requested type and key, so a request for any other service would also get
        /// the aggregator.
        /// </summary>
        protected override object DoGetInstance(Type serviceType, string key) => Events;

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => new[] { Events };
    }

    public class ShellTests
    {
        /// <summary>A plug-in entry that lists the devices of Available.</summary>
        public class Entry : IPluginEntry
        {
            /// <summary>
            /// Static, and replaced by Services and by tests; GetAvailableDevices returns a copy,
            /// so a later replacement leaves an earlier result unchanged.
            /// </summary>
            public static List<Device> Available = new List<Device>();
            public IEnumerable<Device> GetAvailableDevices() => Available.ToList();
        }

        private class TestDevice : Device, IPluginController
        {
            public override DevicePlugin CreatePlugin() => new Plugin(this);
            public void Connect(string port)
            {
                // Only a device whose own Port is "broken" fails; the port argument is not
                // consulted.
                if (Port == "broken")
                    throw new InvalidOperationException("no answer");
            }
            public void Disconnect() { }
            public void Reconnect() { }
            public void Close() { }

            private class Plugin : DevicePlugin
            {
                private readonly TestDevice _device;
                public Plugin(TestDevice device) => _device = device;
                public override IPluginController GetControler() => _device;
                public override IPluginUI GetPluginUI() => null;
                public override IDeviceData GetDeviceData() => null;
            }
        }

        /// <summary>
        /// Every test device has the same product, so only the serial tells them apart.
        /// </summary>
        private static Device Dev(string serial, string port = "USB0") => new TestDevice { Product = "upTEST", SerialNumber = serial, Port = port };

        /// <summary>A CommonServices as the program starts it, with the entry's module loaded.</summary>
        private static CommonServices Services(params Device[] available)
        {
            TestServices.Use();
            // The true argument lets Activator call the non-public constructor.
            var services = (CommonServices)Activator.CreateInstance(typeof(CommonServices), true);
            TestServices.Events.GetEvent<ModuleLoadedEvent>().Publish(new ModuleLoadedEventArgs { PluginEntryType = typeof(Entry) });
            // The list is set after the publication, so the test expects devices to be read when
            // GetAllDevicesInfos scans, not when the module is announced.
            Entry.Available = available.ToList();
            return services;
        }

        [Fact]
        public void KeepsFriendlyNamesAcrossAFreshLoadOfTheSettings()
        {
            var services = Services(Dev("FN1"));
            // Scans first, so FN1 is a known device when its friendly name is set.
            services.GetAllDevicesInfos();
            services.UpdateFriendlyName("FN1", "Oven");

            // Reload drops in-memory settings changes that were not saved, so the name read back
            // below must have been saved by UpdateFriendlyName.
            Settings.Default.Reload();
            var reloaded = Services(Dev("FN1"));
            Assert.Equal("Oven", reloaded.GetFriendlyName("FN1"));
            Assert.Equal("Oven", reloaded.GetAllDevicesInfos().Single().FriendlyName);

            // A value that cannot be parsed is expected to yield no name rather than an exception,
            // and setting a name afterwards must not throw either.
            Settings.Default.FirendlyName = "not xml";
            var unreadable = Services(Dev("FN1"));
            Assert.Null(unreadable.GetAllDevicesInfos().Single().FriendlyName);
            unreadable.UpdateFriendlyName("FN1", "Oven");
        }

        [Fact]
        public void MergesASecondScanKeepingConnectedDevices()
        {
            var services = Services(Dev("A1"), Dev("B1"));
            services.GetAllDevicesInfos();
            Assert.True(services.ConnectDevice("A1"));

            // The new scan drops B1 and adds C1, and A1 stays although the scan no longer lists
            // it, because it is connected.
            Entry.Available = new List<Device> { Dev("C1") };
            Assert.Equal(new[] { "A1", "C1" }, services.GetAllDevicesInfos().Select(d => d.SerialNumber));
            Assert.Equal("A1", ((DeviceDetail)services.GetAllOpenedDeviceInfos().Single()).SerialNumber);
        }

        [Fact]
        public void DropsADeviceWhoseConnectFails()
        {
            var services = Services(Dev("OK1"), Dev("BAD1", "broken"));
            services.GetAllDevicesInfos();
            // Connect throws for the "broken" port, so ConnectDevice reports false and BAD1 is
            // removed from DeviceDetails.
            Assert.False(services.ConnectDevice("BAD1"));
            Assert.Equal(new[] { "OK1" }, services.DeviceDetails.Select(d => d.SerialNumber));
        }
    }
}
