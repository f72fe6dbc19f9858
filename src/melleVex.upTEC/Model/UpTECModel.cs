using System;
using System.Collections.Generic;
using System.Text;
using MelleVex.Share.Events;
using Thorlabs.PluginInterfaces;
using Thorlabs.TLUP_32.Interop;

namespace melleVex.upTEC.Model
{
    /// <summary>
    /// Direction of the TEC current: Positive when a positive current cools the TEC.
    /// </summary>
    public enum Polarity
    {
        Positive,
        Negative
    }

    /// <summary>
    /// An upTEC TEC controller over the TLUP driver. Device calls throw on failure; they may come
    /// from any thread and are serialized. PlatformSequenceEvent tells the view model of the device
    /// opening (OpenNetworkComplete, again OpenDeviceComplete), closing (CloseDeviceComplete) and
    /// going away for good (CloseComplete).
    /// </summary>
    public class UpTECModel : IDeviceData
    {
        private delegate int AttributeGetter(TLUP_ATTR attribute, out double value);

        private readonly object _lock = new object();
        private TLUP _tlup;
        private TLUP_TEMP_UNIT _unit = TLUP_TEMP_UNIT.Celsius;
        private bool _closed;

        public event EventHandler<DeviceStatusChangedEventArgs> PlatformSequenceEvent;

        /// <summary>
        /// Raised after a configuration has been loaded into the device.
        /// </summary>
        public event EventHandler ConfigurationLoadedEvent;

        public string COMPort { get; private set; }
        public string SerialNumber { get; private set; }
        public string FirmwareVersion { get; private set; }

        /// <summary>
        /// The measured samples: [0] deviation from the set point and [1] temperature, in Celsius,
        /// [2] TEC current in A.
        /// </summary>
        public List<Tuple<string, List<Tuple<DateTime, double>>>> DataCollection { get; } = new List<Tuple<string, List<Tuple<DateTime, double>>>>
        {
            Tuple.Create("TemperatureDeviation", new List<Tuple<DateTime, double>>()),
            Tuple.Create("Temperature", new List<Tuple<DateTime, double>>()),
            Tuple.Create("Current", new List<Tuple<DateTime, double>>()),
        };

        public double SetedTemperatureMin { get; private set; }
        public double SetedTemperatureMax { get; private set; }
        public double CurrentLimitMin { get; private set; }
        public double CurrentLimitMax { get; private set; }
        public double VoltageLimitMin { get; private set; }
        public double VoltageLimitMax { get; private set; }
        public double ProtWindowMin { get; private set; }
        public double ProtWindowMax { get; private set; }
        public double ProtDelayMin { get; private set; }
        public double ProtDelayMax { get; private set; }
        public double PMin { get; private set; }
        public double PMax { get; private set; }
        public double IMin { get; private set; }
        public double IMax { get; private set; }
        public double DMin { get; private set; }
        public double DMax { get; private set; }
        public double CycleTimeMin { get; private set; }
        public double CycleTimeMax { get; private set; }
        public double GainMin { get; private set; }
        public double GainMax { get; private set; }
        public double PeriodDurationMin { get; private set; }
        public double PeriodDurationMax { get; private set; }

        private TLUP Device => _tlup ?? throw new InvalidOperationException("The upTEC is not connected");

        /// <summary>
        /// Opens the instrument at the resource name, reads its identity and ranges, then raises
        /// OpenNetworkComplete.
        /// </summary>
        public void Open(string port)
        {
            lock (_lock)
            {
                _tlup = new TLUP(port, true, false);
                COMPort = port;
                StringBuilder manufacturer = new StringBuilder(TLUP.BufferSize), model = new StringBuilder(TLUP.BufferSize),
                    serial = new StringBuilder(TLUP.BufferSize), firmware = new StringBuilder(TLUP.BufferSize);
                _tlup.IdentificationQuery(manufacturer, model, serial, firmware);
                SerialNumber = serial.ToString();
                FirmwareVersion = firmware.ToString();
                ReadRanges();
            }
            Raise(DeviceStatusChangedEventArgs.Status.OpenNetworkComplete);
        }

        /// <summary>
        /// Opens the instrument again at its port, in the unit set last, then raises
        /// OpenDeviceComplete.
        /// </summary>
        public void Reopen()
        {
            lock (_lock)
            {
                _tlup?.Dispose();
                _tlup = null;
                _tlup = new TLUP(COMPort, true, false);
                _tlup.SetTemperatureUnit(_unit);
            }
            Raise(DeviceStatusChangedEventArgs.Status.OpenDeviceComplete);
        }

        /// <summary>
        /// Closes the instrument; raises CloseDeviceComplete when it was open.
        /// </summary>
        public void CloseDevice()
        {
            bool wasOpen;
            lock (_lock)
            {
                wasOpen = _tlup != null;
                _tlup?.Dispose();
                _tlup = null;
            }
            if (wasOpen)
                Raise(DeviceStatusChangedEventArgs.Status.CloseDeviceComplete);
        }

        /// <summary>
        /// Closes the instrument for good and raises CloseComplete once.
        /// </summary>
        public void Close()
        {
            CloseDevice();
            if (_closed)
                return;
            _closed = true;
            Raise(DeviceStatusChangedEventArgs.Status.CloseComplete);
        }

        private void Raise(DeviceStatusChangedEventArgs.Status status)
            => PlatformSequenceEvent?.Invoke(this, new DeviceStatusChangedEventArgs { DeviceStatus = status });

        private double Read(AttributeGetter getter, TLUP_ATTR attribute)
        {
            lock (_lock)
            {
                getter(attribute, out double value);
                return value;
            }
        }

        private void Write(Func<int> call)
        {
            lock (_lock)
                call();
        }

        /// <summary>
        /// Reads the Minima and Maxima of every setting; those of temperatures are in the unit set.
        /// </summary>
        private void ReadRanges()
        {
            UpdateTemperatureRange();
            CurrentLimitMin = Read(Device.GetTecCurrLimit, TLUP_ATTR.Minima);
            CurrentLimitMax = Read(Device.GetTecCurrLimit, TLUP_ATTR.Maxima);
            VoltageLimitMin = Read(Device.GetTecVoltLimit, TLUP_ATTR.Minima);
            VoltageLimitMax = Read(Device.GetTecVoltLimit, TLUP_ATTR.Maxima);
            ProtWindowMin = Read(Device.GetTecTempProtWindow, TLUP_ATTR.Minima);
            ProtWindowMax = Read(Device.GetTecTempProtWindow, TLUP_ATTR.Maxima);
            ProtDelayMin = Read(Device.GetTecTempProtDelay, TLUP_ATTR.Minima);
            ProtDelayMax = Read(Device.GetTecTempProtDelay, TLUP_ATTR.Maxima);
            lock (_lock)
            {
                Device.GetTecPidParams(TLUP_ATTR.Minima, out double p, out double i, out double d, out double period);
                (PMin, IMin, DMin, CycleTimeMin) = (p, i, d, period);
                Device.GetTecPidParams(TLUP_ATTR.Maxima, out p, out i, out d, out period);
                (PMax, IMax, DMax, CycleTimeMax) = (p, i, d, period);
                Device.GetTecCriticalGainAndOscillationPeriod(TLUP_ATTR.Minima, out double gain, out double duration);
                (GainMin, PeriodDurationMin) = (gain, duration);
                Device.GetTecCriticalGainAndOscillationPeriod(TLUP_ATTR.Maxima, out gain, out duration);
                (GainMax, PeriodDurationMax) = (gain, duration);
            }
        }

        public void UpdateTemperatureRange()
        {
            SetedTemperatureMin = Read(Device.GetTecTempSetpoint, TLUP_ATTR.Minima);
            SetedTemperatureMax = Read(Device.GetTecTempSetpoint, TLUP_ATTR.Maxima);
        }

        /// <summary>
        /// Selects the unit of the temperatures read and written afterwards.
        /// </summary>
        public void SetTemperatureUnit(TLUP_TEMP_UNIT unit)
        {
            lock (_lock)
            {
                Device.SetTemperatureUnit(unit);
                _unit = unit;
                ReadRanges();
            }
        }

        /// <summary>
        /// The set point, in the unit set.
        /// </summary>
        public void SetTecTemperature(double temperature) => Write(() => Device.SetTecTempSetpoint(temperature));
        public double GetTecTemperature() => Read(Device.GetTecTempSetpoint, TLUP_ATTR.SetPoint);

        public double GetMeasurementTemperature() => Measure(Device.MeasTecTemperature);
        public double GetMeasurementCurrent() => Measure(Device.MeasTecCurrent);
        public double GetMeasurementVoltage() => Measure(Device.MeasTecVoltage);

        private delegate int Measurement(out double value);

        private double Measure(Measurement measure)
        {
            lock (_lock)
            {
                measure(out double value);
                return value;
            }
        }

        /// <summary>
        /// TEC current limit in A.
        /// </summary>
        public void SetCurrentLimit(double limit) => Write(() => Device.SetTecCurrLimit(limit));
        public double GetCurrentLimit() => Read(Device.GetTecCurrLimit, TLUP_ATTR.SetPoint);

        /// <summary>
        /// TEC voltage limit in V.
        /// </summary>
        public void SetVoltageLimit(double limit) => Write(() => Device.SetTecVoltLimit(limit));
        public double GetVoltageLimit() => Read(Device.GetTecVoltLimit, TLUP_ATTR.SetPoint);

        /// <summary>
        /// True: a positive current cools the TEC.
        /// </summary>
        public void SetPolarity(bool positiveCools) => Write(() => Device.SetTecPolarity(positiveCools));

        public bool GetPolarity()
        {
            lock (_lock)
            {
                Device.GetTecPolarity(out bool positiveCools);
                return positiveCools;
            }
        }

        /// <summary>
        /// Protection window: the allowed deviation from the set point, in the unit set.
        /// </summary>
        public void SetTecTempProtWindow(double window) => Write(() => Device.SetTecTempProtWindow(window));
        public double GetTecTempProtWindow() => Read(Device.GetTecTempProtWindow, TLUP_ATTR.SetPoint);

        /// <summary>
        /// Protection delay in s.
        /// </summary>
        public void SetTecTempProtDelay(double delay) => Write(() => Device.SetTecTempProtDelay(delay));
        public double GetTecTempPortDelay() => Read(Device.GetTecTempProtDelay, TLUP_ATTR.SetPoint);

        /// <summary>
        /// PID shares (0..1) and the PID period in s.
        /// </summary>
        public void SetTecPidParams(double p, double i, double d, double period) => Write(() => Device.SetTecPidParams(p, i, d, period));

        public void GetTecPidParams(out double p, out double i, out double d, out double period)
        {
            lock (_lock)
                Device.GetTecPidParams(TLUP_ATTR.SetPoint, out p, out i, out d, out period);
        }

        /// <summary>
        /// Critical gain and oscillation period in s.
        /// </summary>
        public void SetCriticalGainAndDuration(double gain, double periodDuration)
            => Write(() => Device.SetTecCriticalGainAndOscillationPeriod(gain, periodDuration));

        public void GetCriticalGainAndDuration(out double gain, out double periodDuration)
        {
            lock (_lock)
                Device.GetTecCriticalGainAndOscillationPeriod(TLUP_ATTR.SetPoint, out gain, out periodDuration);
        }

        /// <summary>
        /// Keeps the current settings in the device over power cycles.
        /// </summary>
        public void SaveToNVMEM() => Write(() => Device.SaveToNVMEM(TLUP_SAVE_TO_NVMEM.All));
    }
}
