using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using melleVex.UpTemp.Model.SensorConfiguration;
using MelleVex.Share.Events;
using Thorlabs.PluginInterfaces;
using Thorlabs.TLUP_32.Interop;

namespace melleVex.UpTemp.Model
{
    /// <summary>
    /// An upTEMP 8-channel temperature logger over the TLUP driver. Device calls throw on failure;
    /// they may come from any thread and are serialized, composite ones as a whole. Channels are
    /// numbered 1 to 8; arrays by channel have 8 entries, index 0 for channel 1. PlatformSequenceEvent
    /// tells the view model of the device opening (Loaded), failing (Abnormal), coming back
    /// (Resolved) and closing for good (Unloading).
    /// </summary>
    public class UpTempModel : IDeviceData
    {
        private const int ChannelCount = 8;
        private const byte NoChannel = 255;

        private readonly object _lock = new object();
        private TLUP _tlup;
        private TLUP_TEMP_UNIT _unit = TLUP_TEMP_UNIT.TLUP_TU_CELSIUS;
        private bool _closed;

        public event EventHandler<DeviceStatusChangedEventArgs> PlatformSequenceEvent;

        /// <summary>
        /// Raised after LoadConfigurationString has applied a configuration.
        /// </summary>
        public event EventHandler ConfigurationLoadedEvent;

        public string COMPort { get; private set; }
        public string SerialNumber { get; private set; }
        public string FirmwareVersion { get; private set; }

        /// <summary>
        /// The samples of each channel, in Celsius.
        /// </summary>
        public List<Tuple<string, List<Tuple<DateTime, double>>>> DataCollection { get; } =
            Enumerable.Range(1, ChannelCount).Select(i => Tuple.Create("Channel " + i, new List<Tuple<DateTime, double>>())).ToList();

        private TLUP Device => _tlup ?? throw new InvalidOperationException("The upTEMP is not connected");

        #region Open and close
        /// <summary>
        /// Opens the instrument at the resource name and reads its identity, then raises Loaded.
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
            }
            Raise(DeviceStatusChangedEventArgs.Status.Loaded);
        }

        /// <summary>
        /// Opens the instrument again at its port, in the unit set last, then raises Resolved.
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
            Raise(DeviceStatusChangedEventArgs.Status.Resolved);
        }

        /// <summary>
        /// Closes the instrument after it was lost; raises Abnormal when it was open.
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
                Raise(DeviceStatusChangedEventArgs.Status.Abnormal);
        }

        /// <summary>
        /// Raises Unloading once, then closes the instrument for good.
        /// </summary>
        public void Close()
        {
            if (!_closed)
            {
                _closed = true;
                Raise(DeviceStatusChangedEventArgs.Status.Unloading);
            }
            lock (_lock)
            {
                _tlup?.Dispose();
                _tlup = null;
            }
        }

        private void Raise(DeviceStatusChangedEventArgs.Status status)
            => PlatformSequenceEvent?.Invoke(this, new DeviceStatusChangedEventArgs { DeviceStatus = status });
        #endregion

        #region Channels and live values
        /// <summary>
        /// Selects the unit of every temperature read or written afterwards.
        /// </summary>
        public void SetTemperatureUnit(TLUP_TEMP_UNIT unit)
        {
            lock (_lock)
            {
                Device.SetTemperatureUnit(unit);
                _unit = unit;
            }
        }

        /// <summary>
        /// The measured channels in channel order.
        /// </summary>
        private byte[] MeasuredChannels(Func<byte[], int> readList)
        {
            var list = new byte[TLUP.MaxChannelListLength];
            readList(list);
            return list.Where(c => c >= 1 && c <= ChannelCount).OrderBy(c => c).ToArray();
        }

        /// <summary>
        /// Sets flags[i] to 1 when channel i + 1 is measured, else to 0.
        /// </summary>
        public void GetChannelAvailable(byte[] flags)
        {
            byte[] channels;
            lock (_lock)
                channels = MeasuredChannels(Device.GetMeasChanList);
            for (int i = 0; i < ChannelCount; i++)
                flags[i] = (byte)(channels.Contains((byte)(i + 1)) ? 1 : 0);
        }

        /// <summary>
        /// Measures the channels whose flag is 1.
        /// </summary>
        public void SetChannelAvailable(byte[] flags)
        {
            var list = Enumerable.Range(1, ChannelCount).Where(c => flags[c - 1] == 1).Select(c => (byte)c).ToList();
            while (list.Count < TLUP.MaxChannelListLength)
                list.Add(NoChannel);
            lock (_lock)
                Device.SetMeasChanList(list.ToArray());
        }

        public TLUP_TEMP_SOURCE GetSensorType()
        {
            lock (_lock)
            {
                Device.GetTempSensConfiguration(out TLUP_TEMP_SOURCE type);
                return type;
            }
        }

        public void SetSensorType(TLUP_TEMP_SOURCE type)
        {
            lock (_lock)
                Device.SetTempSensConfig(type);
        }

        /// <summary>
        /// The temperature of a channel (1 to 8), NaN when there is no new measurement.
        /// </summary>
        public double GetChannelTemperature(byte channel)
        {
            lock (_lock)
            {
                Device.MeasTempTemperature(channel, out double temperature, out bool isNew);
                return isNew ? temperature : double.NaN;
            }
        }

        /// <summary>
        /// The temperatures by channel, NaN for a channel not measured; null when there is no new
        /// measurement. -999 C marks a sensor that failed.
        /// </summary>
        public double[] GetAllChannelTemperature()
        {
            lock (_lock)
            {
                var channels = MeasuredChannels(Device.GetMeasChanList);
                var values = new double[TLUP.MaxChannelListLength];
                Device.MeasTempTemperatureAll(values, out bool isNew);
                return isNew ? ByChannel(channels, values) : null;
            }
        }

        /// <summary>
        /// Spreads values given in the order of the channels over the 8 channels, NaN elsewhere.
        /// </summary>
        private static double[] ByChannel(byte[] channels, double[] packed)
        {
            var values = Enumerable.Repeat(double.NaN, ChannelCount).ToArray();
            for (int i = 0; i < channels.Length; i++)
                values[channels[i] - 1] = packed[i];
            return values;
        }

        /// <summary>
        /// The offsets of the measured channels, in channel order.
        /// </summary>
        public double[] GetOffsetList()
        {
            lock (_lock)
            {
                var offsets = GetOffsets();
                return MeasuredChannels(Device.GetMeasChanList).Select(c => offsets[c - 1]).ToArray();
            }
        }

        /// <summary>
        /// The offsets of the 8 channels in the unit set.
        /// </summary>
        public double[] GetOffsets()
        {
            var offsets = new double[ChannelCount];
            lock (_lock)
                Device.GetTemperatureOffsets(offsets);
            return offsets;
        }

        public void SetOffsets(double[] offsets)
        {
            lock (_lock)
                Device.SetTemperatureOffsets(offsets.ToArray());
        }
        #endregion

        #region Sensors
        /// <summary>
        /// The thermistor setting of a channel, as Steinhart-Hart parameters.
        /// </summary>
        public StheinhartHartParameters GetThermistorParameters(ushort channel, out TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE range)
        {
            lock (_lock)
            {
                Device.GetThermSensConfiguration(channel, out range, out double a, out double b, out double c, out double d, out double e, out double f);
                return new StheinhartHartParameters { A = a, B = b, C = c, D = d, E = e, F = f };
            }
        }

        /// <summary>
        /// Sets the thermistor of a channel; R0 and beta are turned into Steinhart-Hart parameters by
        /// the driver.
        /// </summary>
        public void SetThermistorParameters(ushort channel, TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE range, ThermistorParameters parameters)
        {
            lock (_lock)
            {
                var sh = parameters as StheinhartHartParameters ?? ToSteinhartHart((R0PlusBetaParameters)parameters);
                Device.SetThermSensConfiguration(channel, range, sh.A, sh.B, sh.C, sh.D, sh.E, sh.F);
            }
        }

        private StheinhartHartParameters ToSteinhartHart(R0PlusBetaParameters parameters)
        {
            lock (_lock)
            {
                Device.ConvertExponentialParameterToSteinhartHartParameter(parameters.T0, parameters.R0, parameters.Beta,
                    out double a, out double b, out double c, out double d, out double e, out double f);
                return new StheinhartHartParameters { A = a, B = b, C = c, D = d, E = e, F = f };
            }
        }

        public TLUP_TEMP_TC_TYPE GetThermocoupleType(ushort channel)
        {
            lock (_lock)
            {
                Device.GetTcSensConfig(channel, out TLUP_TEMP_TC_TYPE type);
                return type;
            }
        }

        public void SetThermocoupleType(ushort channel, TLUP_TEMP_TC_TYPE type)
        {
            lock (_lock)
                Device.SetTcSensConfig(channel, type);
        }

        public void GetRtdConfiguration(ushort channel, out TLUP_TEMP_RTD_TYPE type, out TLUP_TEMP_RTD_CURVE curve)
        {
            lock (_lock)
                Device.GetRtdSensorConfiguration(channel, out type, out curve);
        }

        public void SetRtdConfiguration(ushort channel, TLUP_TEMP_RTD_TYPE type, TLUP_TEMP_RTD_CURVE curve)
        {
            lock (_lock)
                Device.SetRtdSensorConfiguration(channel, type, curve);
        }
        #endregion

        #region Logging
        public bool IsLogging()
        {
            lock (_lock)
            {
                Device.GetTempMeasurementState(out TLUP_TEMP_MEAS_STATE state);
                return state == TLUP_TEMP_MEAS_STATE.Log;
            }
        }

        /// <summary>
        /// Sets the device clock to this computer's; logged times count from it.
        /// </summary>
        public void SetTime()
        {
            var now = DateTime.Now;
            lock (_lock)
                Device.SetDateTime((ushort)now.Year, (ushort)now.Month, (ushort)now.Day, (ushort)now.Hour, (ushort)now.Minute, (ushort)now.Second);
        }

        /// <summary>
        /// Starts a new data set with the name and interval set for the next one.
        /// </summary>
        public void StartLogging()
        {
            lock (_lock)
                Device.SetTempMeasurementState(TLUP_TEMP_MEAS_STATE.Log);
        }

        /// <summary>
        /// Ends the data set; live measurement goes on.
        /// </summary>
        public void StopLogging()
        {
            lock (_lock)
                Device.SetTempMeasurementState(TLUP_TEMP_MEAS_STATE.Meas);
        }

        private uint IntervalInSeconds(TLUP_ATTR attribute)
        {
            lock (_lock)
            {
                Device.GetTimeDistNextDataSet(attribute, out uint milliseconds);
                return milliseconds / 1000;
            }
        }

        /// <summary>
        /// Interval of the next data set in s, and its range.
        /// </summary>
        public uint GetLoggingInterval() => IntervalInSeconds(TLUP_ATTR.SetPoint);
        public uint GetLoggingIntervalMin() => IntervalInSeconds(TLUP_ATTR.Minima);
        public uint GetLoggingIntervalMax() => IntervalInSeconds(TLUP_ATTR.Maxima);

        public void SetLoggingInterval(uint seconds)
        {
            lock (_lock)
                Device.SetTimeDistNextDataSet(seconds * 1000);
        }

        public string GetNameNextDataSet()
        {
            var name = new StringBuilder(TLUP.StringLengthDataSetName);
            lock (_lock)
                Device.GetNameNextDataSet(name);
            return name.ToString();
        }

        public void SetNameNextDataSet(string name)
        {
            lock (_lock)
                Device.SetNameNextDataSet(name);
        }

        /// <summary>
        /// Keeps the current settings in the device over power cycles.
        /// </summary>
        public void SaveToNVMEM()
        {
            lock (_lock)
                Device.SaveToNVMEM(TLUP_SAVE_TO_NVMEM.All);
        }
        #endregion

        #region Data sets
        /// <summary>
        /// The stored data sets, oldest first; the newest stays selected.
        /// </summary>
        public List<DataSet> GetDataSets()
        {
            lock (_lock)
            {
                Device.GetNumDataSets(out ushort count);
                var dataSets = new List<DataSet>();
                for (ushort i = 1; i <= count; i++)
                {
                    SetSelectedData(i);
                    dataSets.Add(new DataSet
                    {
                        Name = GetNameCurrentDataSet(),
                        StartTime = GetCurrentDataSetStartTime(),
                        Interval = GetSelectedLoggingInterval(),
                        Count = GetSelectedDataSetColumn(),
                    });
                }
                return dataSets;
            }
        }

        /// <summary>
        /// Selects a data set, 1 for the oldest.
        /// </summary>
        public void SetSelectedData(ushort number)
        {
            if (number == 0)
                return;
            lock (_lock)
                Device.SelectCurrentDataSet((ushort)(number - 1));
        }

        public void ClearDataSets()
        {
            lock (_lock)
                Device.DeleteDataSet(TLUP_TEMP_DATA_DELETE.All);
        }

        /// <summary>
        /// Number of samples of the selected data set; they are numbered from 1.
        /// </summary>
        public uint GetSelectedDataSetColumn()
        {
            lock (_lock)
            {
                Device.GetColumnCountCurrDataset(out uint columns);
                return columns;
            }
        }

        /// <summary>
        /// Number of channels of the selected data set.
        /// </summary>
        public ushort GetSelectedDataSetRow()
        {
            lock (_lock)
            {
                Device.GetRowCountCurrDataset(out ushort rows);
                return rows;
            }
        }

        public DateTime GetCurrentDataSetStartTime()
        {
            lock (_lock)
            {
                Device.GetStartTimeCurrDataSet(out ushort year, out ushort month, out ushort day, out ushort hour, out ushort minute, out ushort second);
                return new DateTime(year, month, day, hour, minute, second);
            }
        }

        public TimeSpan GetSelectedLoggingInterval()
        {
            lock (_lock)
            {
                Device.GetTimeDistCurrDataset(out uint milliseconds);
                return TimeSpan.FromMilliseconds(milliseconds);
            }
        }

        public string GetNameCurrentDataSet()
        {
            var name = new StringBuilder(TLUP.StringLengthDataSetName);
            lock (_lock)
                Device.GetNameCurrDataSet(name);
            return name.ToString();
        }

        public TLUP_TEMP_SOURCE GetSensConfigCurrentDataSet()
        {
            lock (_lock)
            {
                Device.GetSensConfigCurrDataset(out TLUP_TEMP_SOURCE type);
                return type;
            }
        }

        /// <summary>
        /// Flags by channel: 1 when the selected data set holds the channel.
        /// </summary>
        public byte[] GetSelectedDataSetAvailableChannelds()
        {
            byte[] channels;
            lock (_lock)
                channels = MeasuredChannels(Device.GetMeasChanListCurrDataset);
            return Enumerable.Range(1, ChannelCount).Select(c => (byte)(channels.Contains((byte)c) ? 1 : 0)).ToArray();
        }

        /// <summary>
        /// Fills values by channel with one sample (column from 1) of the selected data set, NaN for
        /// the channels it does not hold.
        /// </summary>
        public void GetValuesOfSelectedDataSetByColumnId(int column, double[] values)
        {
            lock (_lock)
            {
                var channels = MeasuredChannels(Device.GetMeasChanListCurrDataset);
                var packed = new double[TLUP.MaxChannelListLength];
                Device.GetAllValCurrDataset(column, packed);
                ByChannel(channels, packed).CopyTo(values, 0);
            }
        }
        #endregion

        #region Configuration
        /// <summary>
        /// The sensor setup as XML: sensor type, and per channel whether it is measured, its
        /// thermistor, thermocouple and RTD settings and its offset (in K).
        /// </summary>
        public string GetConfiguratinString()
        {
            lock (_lock)
            {
                var flags = new byte[ChannelCount];
                GetChannelAvailable(flags);
                var offsets = GetOffsets();
                var root = new XElement("UpTempConfiguration", new XAttribute("SensorType", GetSensorType()));
                for (ushort channel = 1; channel <= ChannelCount; channel++)
                {
                    var sh = GetThermistorParameters(channel, out var range);
                    GetRtdConfiguration(channel, out var rtdType, out var rtdCurve);
                    root.Add(new XElement("Channel",
                        new XAttribute("Number", channel),
                        new XAttribute("Measured", flags[channel - 1] == 1),
                        new XAttribute("Offset", _unit == TLUP_TEMP_UNIT.Fahrenheit ? offsets[channel - 1] * 5 / 9 : offsets[channel - 1]),
                        new XAttribute("ThermistorRange", range),
                        new XAttribute("A", sh.A), new XAttribute("B", sh.B), new XAttribute("C", sh.C),
                        new XAttribute("D", sh.D), new XAttribute("E", sh.E), new XAttribute("F", sh.F),
                        new XAttribute("ThermocoupleType", GetThermocoupleType(channel)),
                        new XAttribute("RtdType", rtdType),
                        new XAttribute("RtdCurve", rtdCurve)));
                }
                return root.ToString();
            }
        }

        /// <summary>
        /// Applies a configuration made by GetConfiguratinString, then raises
        /// ConfigurationLoadedEvent. A string that is not such a configuration throws before anything
        /// is applied.
        /// </summary>
        public void LoadConfigurationString(string configuration)
        {
            var root = XElement.Parse(configuration);
            if (root.Name != "UpTempConfiguration")
                throw new FormatException("Not an upTEMP configuration");
            T Parse<T>(XElement e, string name) => (T)Enum.Parse(typeof(T), (string)e.Attribute(name) ?? throw new FormatException("Missing " + name));
            double Number(XElement e, string name) => (double?)e.Attribute(name) ?? throw new FormatException("Missing " + name);
            var sensorType = Parse<TLUP_TEMP_SOURCE>(root, "SensorType");
            var channels = root.Elements("Channel").ToDictionary(e => (int)e.Attribute("Number"));
            if (channels.Count != ChannelCount || Enumerable.Range(1, ChannelCount).Any(c => !channels.ContainsKey(c)))
                throw new FormatException("The configuration must hold channels 1 to " + ChannelCount);
            var settings = channels.OrderBy(c => c.Key).Select(c => new
            {
                Channel = (ushort)c.Key,
                Measured = (bool?)c.Value.Attribute("Measured") ?? throw new FormatException("Missing Measured"),
                Offset = Number(c.Value, "Offset"),
                Range = Parse<TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE>(c.Value, "ThermistorRange"),
                Thermistor = new StheinhartHartParameters { A = Number(c.Value, "A"), B = Number(c.Value, "B"), C = Number(c.Value, "C"), D = Number(c.Value, "D"), E = Number(c.Value, "E"), F = Number(c.Value, "F") },
                Thermocouple = Parse<TLUP_TEMP_TC_TYPE>(c.Value, "ThermocoupleType"),
                RtdType = Parse<TLUP_TEMP_RTD_TYPE>(c.Value, "RtdType"),
                RtdCurve = Parse<TLUP_TEMP_RTD_CURVE>(c.Value, "RtdCurve"),
            }).ToList();

            lock (_lock)
            {
                SetSensorType(sensorType);
                SetChannelAvailable(settings.Select(s => (byte)(s.Measured ? 1 : 0)).ToArray());
                foreach (var s in settings)
                {
                    SetThermistorParameters(s.Channel, s.Range, s.Thermistor);
                    SetThermocoupleType(s.Channel, s.Thermocouple);
                    SetRtdConfiguration(s.Channel, s.RtdType, s.RtdCurve);
                }
                SetOffsets(settings.Select(s => _unit == TLUP_TEMP_UNIT.Fahrenheit ? s.Offset * 9 / 5 : s.Offset).ToArray());
            }
            ConfigurationLoadedEvent?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }
}
