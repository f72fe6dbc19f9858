/*
 * Drives UpTECModel on the upTEC in the TLUP_DEVICES list. It checks the values read on opening,
 * set-point and PID handling, unit changes, the close and reopen cycle, and which devices
 * UpTecPluginEntry reports. Connect subscribes to PlatformSequenceEvent before opening, so each
 * status raised goes into _statuses in order. It then sets Celsius, so every test starts from the
 * same unit. xUnit builds a new instance of the class for each test, so the status list begins
 * empty every time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using melleVex.upTEC;
using melleVex.upTEC.Model;
using MelleVex.Share.Events;
using Thorlabs.TLUP_32.Interop;
using Xunit;
using Status = MelleVex.Share.Events.DeviceStatusChangedEventArgs.Status;

namespace MelleVex.Tests
{
    /// <summary>
    /// The upTEC model and plug-in entry over the driver stand-in.
    /// </summary>
    public class UpTecTests
    {
        private readonly List<Status> _statuses = new List<Status>();

        public UpTecTests() => TlupTests.UseDevices();

        private UpTECModel Connect()
        {
            var model = new UpTECModel();
            // Subscribed before Open, so the status raised on opening is recorded.
            model.PlatformSequenceEvent += (s, e) => _statuses.Add(e.DeviceStatus);
            model.Open(TlupTests.TecResource);
            model.SetTemperatureUnit(TLUP_TEMP_UNIT.Celsius);
            return model;
        }

        [Fact]
        public void ConnectOpensTheControllerAndReadsItsIdentityAndRanges()
        {
            var model = Connect();
            // Setting the unit raises no status; only the open is recorded.
            Assert.Equal(new[] { Status.OpenNetworkComplete }, _statuses.ToArray());
            Assert.Equal(("M00222", TlupTests.TecResource), (model.SerialNumber, model.COMPort));
            Assert.NotEmpty(model.FirmwareVersion);
            Assert.True(model.SetedTemperatureMin < model.SetedTemperatureMax);
            Assert.True(model.CurrentLimitMin < model.CurrentLimitMax && model.VoltageLimitMin < model.VoltageLimitMax);
            Assert.True(model.PMax > 0 && model.CycleTimeMin > 0 && model.CycleTimeMin < model.CycleTimeMax);
            model.Close();
        }

        [Fact]
        public void KeepsASetPointInRangeAndRefusesOneOutside()
        {
            var model = Connect();
            model.SetTecTemperature(28.5);
            Assert.Equal(28.5, model.GetTecTemperature());
            model.GetTecPidParams(out double p, out double i, out double d, out double period);
            // Keeps the three gains as read and sets only the cycle time, to its maximum.
            model.SetTecPidParams(p, i, d, model.CycleTimeMax);
            model.GetTecPidParams(out _, out _, out _, out period);
            Assert.Equal(model.CycleTimeMax, period);

            // The refused set point leaves the earlier 28.5 in place, as checked below.
            var ex = Assert.Throws<ExternalException>(() => model.SetTecTemperature(model.SetedTemperatureMax + 1));
            Assert.Equal("Parameter 1 out of range", ex.Message);
            Assert.Equal(28.5, model.GetTecTemperature());
            model.Close();
        }

        [Fact]
        public void ChangingTheUnitReReadsTheSetPointRange()
        {
            var model = Connect();
            double celsiusMax = model.SetedTemperatureMax;
            model.SetTemperatureUnit(TLUP_TEMP_UNIT.Kelvin);
            // In Kelvin the maximum is the Celsius maximum plus 273.15, so a 100 °C maximum would
            // read 373.15; the comparison uses six decimals.
            Assert.Equal(celsiusMax + 273.15, model.SetedTemperatureMax, 6);
            model.Close();
        }

        [Fact]
        public void DisconnectAndReconnectRaiseTheirStatuses()
        {
            var model = Connect();
            // Fahrenheit is set before closing, so the reading after Reopen shows whether the unit
            // came back: 25 °C reads 77 in Fahrenheit, above 70, but stays below 70 in Celsius.
            model.SetTemperatureUnit(TLUP_TEMP_UNIT.Fahrenheit);
            model.CloseDevice();
            // The second CloseDevice adds no status, as the expected list below shows.
            model.CloseDevice();
            // While closed, the model itself throws InvalidOperationException, not a driver error.
            Assert.Throws<System.InvalidOperationException>(() => model.GetMeasurementTemperature());
            model.Reopen();
            Assert.True(model.GetTecTemperature() > 70, "the unit set before is set again");
            model.Close();
            // Closing twice likewise yields only one CloseComplete.
            model.Close();
            Assert.Equal(new[] { Status.OpenNetworkComplete, Status.CloseDeviceComplete, Status.OpenDeviceComplete, Status.CloseDeviceComplete, Status.CloseComplete }, _statuses.ToArray());

            // With the TEC gone from the list, Reopen reaches the driver and fails with its
            // exception.
            TlupTests.UseDevices($"upTEMP,M00111,{TlupTests.TempResource}");
            Assert.Throws<ExternalException>(() => model.Reopen());
        }

        [Fact]
        public void TheEntryListsOnlyTheTecControllers()
        {
            // Mixes in other products; the entry keeps the two upTEC devices in list order, each
            // with its resource as the port.
            TlupTests.UseDevices($"upTEMP,M00111,{TlupTests.TempResource};upTEC,M00222,{TlupTests.TecResource};upLED,M00333,USB0::LED::INSTR;upTEC,M00444,USB0::TEC2::INSTR");
            var devices = new UpTecPluginEntry().GetAvailableDevices().ToList();
            Assert.Equal(new[] { "M00222", "M00444" }, devices.Select(d => d.SerialNumber));
            Assert.Equal(new[] { TlupTests.TecResource, "USB0::TEC2::INSTR" }, devices.Select(d => d.Port));
            Assert.All(devices, d => Assert.Equal("upTEC", d.Product));
        }
    }
}
