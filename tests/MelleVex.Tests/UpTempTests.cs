/*
 * Tests UpTempModel on two upTEMP loggers and one upTEC listed in TLUP_DEVICES. It covers which
 * devices UpTempPluginEntry reports, channel flags and readings, offsets, logging into data sets,
 * and moving a configuration string between loggers. It also covers per-channel sensor settings
 * and the LogService channel log. The constructor opens the first logger with Celsius, thermistor
 * sensors and zero offsets, and Dispose closes it, so each test starts from that state on a new
 * model. A channel selection is eight bytes, one for each of channels 1 to 8, set to 1 when that
 * channel is measured. Several tests wait so that new measurements exist, and unmeasured channels
 * read as NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using melleVex.UpTemp;
using melleVex.UpTemp.Model;
using melleVex.UpTemp.Model.SensorConfiguration;
using melleVex.UpTemp.ViewModels;
using Thorlabs.TLUP_32.Interop;
using Xunit;

namespace MelleVex.Tests
{
    /// <summary>
    /// The upTEMP model, plug-in entry and channel log over the driver stand-in.
    /// </summary>
    public class UpTempTests : IDisposable
    {
        private const string First = "USB0::0x1313::0x80F8::T00001::INSTR", Second = "USB0::0x1313::0x80F8::T00002::INSTR";
        private readonly UpTempModel _model = new UpTempModel();

        public UpTempTests()
        {
            TlupTests.UseDevices($"upTEMP,T00001,{First},1234567;upTEMP,T00002,{Second};upTEC,M00222,{TlupTests.TecResource}");
            _model.Open(First);
            _model.SetTemperatureUnit(TLUP_TEMP_UNIT.TLUP_TU_CELSIUS);
            _model.SetSensorType(TLUP_TEMP_SOURCE.TLUP_TS_THERMISTOR);
            _model.SetOffsets(new double[8]);
        }

        public void Dispose() => _model.Close();

        /// <summary>
        /// Flags(1, 3, 8) gives {1,0,1,0,0,0,0,1}; numbers outside 1 to 8 are ignored.
        /// </summary>
        private static byte[] Flags(params int[] channels) => Enumerable.Range(1, 8).Select(c => (byte)(channels.Contains(c) ? 1 : 0)).ToArray();

        [Fact]
        public void TheEntryListsOnlyTheLoggers()
            => Assert.Equal(new[] { "T00001", "T00002" }, new UpTempPluginEntry().GetAvailableDevices().Select(d => d.SerialNumber));

        [Fact]
        public void ChannelFlagsAndReadingsFollowAChannelListWithGaps()
        {
            _model.SetChannelAvailable(Flags(1, 3, 8));
            // The buffer is longer than eight, and only its first eight bytes are compared.
            var flags = new byte[10];
            _model.GetChannelAvailable(flags);
            Assert.Equal(Flags(1, 3, 8), flags.Take(8));

            // The wait lets a measurement exist; reading again at once returns null because
            // nothing new has been measured.
            Thread.Sleep(150);
            var all = _model.GetAllChannelTemperature();
            Assert.Null(_model.GetAllChannelTemperature());
            // Channels 1, 3 and 8 are measured, and channel 8 reads -999, the value the channel
            // log test below treats as a failure.
            Assert.Equal(new[] { false, true, false, true, true, true, true, false }, all.Select(double.IsNaN));
            Assert.Equal(-999, all[7]);
            Thread.Sleep(150);
            // GetChannelTemperature takes the channel number, so channel 3 matches all[2]; a read
            // right after a fresh one is NaN.
            Assert.True(Math.Abs(_model.GetChannelTemperature(3) - all[2]) < 0.05);
            Assert.True(double.IsNaN(_model.GetChannelTemperature(3)), "no new measurement yet");
        }

        [Fact]
        public void OffsetsComeBackByChannelAndPackedForTheMeasuredOnes()
        {
            _model.SetChannelAvailable(Flags(2, 5));
            _model.SetOffsets(new[] { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8 });
            Assert.Equal(new[] { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8 }, _model.GetOffsets());
            // Keeps only measured channels, in channel order: channels 2 and 5 give 0.2 and 0.5.
            Assert.Equal(new[] { 0.2, 0.5 }, _model.GetOffsetList());
            _model.SetTemperatureUnit(TLUP_TEMP_UNIT.TLUP_TU_FAHRENHEIT);
            // Offsets are differences, so Fahrenheit scales them by 1.8 with no 32 shift: 0.5
            // becomes 0.9.
            Assert.Equal(0.9, _model.GetOffsetList()[1], 9);
        }

        [Fact]
        public void LogsADataSetAndReadsItBack()
        {
            _model.SetChannelAvailable(Flags(1, 3));
            _model.SetLoggingInterval(1);
            _model.SetNameNextDataSet("run");
            // The maximum plus one is refused with a driver exception, while 1 was accepted.
            Assert.Throws<ExternalException>(() => _model.SetLoggingInterval(_model.GetLoggingIntervalMax() + 1));
            _model.SetTime();
            // Taken after SetTime, so the data set's start time is checked against it from two
            // seconds before to one second after.
            var start = DateTime.Now;
            _model.StartLogging();
            Assert.True(_model.IsLogging());
            // Changing channels while logging is refused.
            Assert.Throws<ExternalException>(() => _model.SetChannelAvailable(Flags(1)));
            // Polls at most 50 times 100 ms, about five seconds, for at least three columns at the
            // 1 s interval.
            for (int i = 0; i < 50 && _model.GetSelectedDataSetColumn() < 3; i++)
                Thread.Sleep(100);
            _model.StopLogging();
            Assert.False(_model.IsLogging());

            var dataSet = _model.GetDataSets().Last();
            Assert.Equal(("run", TimeSpan.FromSeconds(1)), (dataSet.Name, dataSet.Interval));
            Assert.True(dataSet.Count >= 3);
            Assert.InRange(dataSet.StartTime, start.AddSeconds(-2), start.AddSeconds(1));
            // The selected data set's column count matches the last data set's count.
            Assert.Equal(dataSet.Count, _model.GetSelectedDataSetColumn());
            Assert.Equal(Flags(1, 3), _model.GetSelectedDataSetAvailableChannelds());

            var values = new double[8];
            // values[2] is channel 3; channels that were not logged are NaN.
            _model.GetValuesOfSelectedDataSetByColumnId(2, values);
            Assert.Equal(new[] { false, true, false, true, true, true, true, true }, values.Select(double.IsNaN));
            Assert.InRange(values[2], 20, 22);

            _model.ClearDataSets();
            Assert.Empty(_model.GetDataSets());
        }

        [Fact]
        public void AConfigurationMovesToAnotherLoggerAndABadOneChangesNothing()
        {
            _model.SetSensorType(TLUP_TEMP_SOURCE.TLUP_TS_RTD);
            _model.SetChannelAvailable(Flags(2, 4));
            _model.SetRtdConfiguration(4, TLUP_TEMP_RTD_TYPE.Type_PT1000, TLUP_TEMP_RTD_CURVE.Curve_ITS90);
            _model.SetThermocoupleType(6, TLUP_TEMP_TC_TYPE.Type_T);
            _model.SetThermistorParameters(7, TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE.Range_1UA, new StheinhartHartParameters { A = 1e-3, B = 2e-4, C = 3e-6, D = 4e-8, E = 0, F = 0 });
            _model.SetOffsets(new[] { 0, 1.5, 0, -0.25, 0, 0, 0, 0 });
            // Captures the sensor type, per-channel RTD, thermocouple and thermistor settings, and
            // offsets as one string.
            var configuration = _model.GetConfiguratinString();

            var second = new UpTempModel();
            second.Open(Second);
            second.SetTemperatureUnit(TLUP_TEMP_UNIT.TLUP_TU_CELSIUS);
            int loaded = 0;
            second.ConfigurationLoadedEvent += (s, e) => loaded++;
            second.LoadConfigurationString(configuration);
            // One load raises ConfigurationLoadedEvent once, and the second logger then gives back
            // the same string, so the whole configuration moved.
            Assert.Equal(1, loaded);
            Assert.Equal(configuration, second.GetConfiguratinString());
            Assert.Equal(TLUP_TEMP_SOURCE.TLUP_TS_RTD, second.GetSensorType());

            second.SetSensorType(TLUP_TEMP_SOURCE.TLUP_TS_THERMISTOR);
            var changed = second.GetConfiguratinString();
            // Channel 9 does not exist and "not xml" cannot be parsed; neither load raises the
            // event or undoes the thermistor change made above, so a failed load leaves the
            // configuration as it was.
            Assert.ThrowsAny<Exception>(() => second.LoadConfigurationString(configuration.Replace("Channel Number=\"8\"", "Channel Number=\"9\"")));
            Assert.ThrowsAny<Exception>(() => second.LoadConfigurationString("not xml"));
            Assert.Equal(1, loaded);
            Assert.Equal(changed, second.GetConfiguratinString());
            second.Close();
        }

        [Fact]
        public void SensorSettingsOfAChannelComeBackAndRZeroBetaAsSteinhartHart()
        {
            _model.SetThermocoupleType(5, TLUP_TEMP_TC_TYPE.Type_S);
            Assert.Equal(TLUP_TEMP_TC_TYPE.Type_S, _model.GetThermocoupleType(5));
            _model.SetRtdConfiguration(3, TLUP_TEMP_RTD_TYPE.Type_PT500, TLUP_TEMP_RTD_CURVE.Curve_Japan);
            _model.GetRtdConfiguration(3, out var rtdType, out var rtdCurve);
            Assert.Equal((TLUP_TEMP_RTD_TYPE.Type_PT500, TLUP_TEMP_RTD_CURVE.Curve_Japan), (rtdType, rtdCurve));

            // R0 and Beta are turned into Steinhart-Hart form, with A = 1/T0 - ln(R0)/Beta and B =
            // 1/Beta: 0.0033540 - 9.21034/3950 gives about 0.0010223, and B is about 0.00025316.
            _model.SetThermistorParameters(2, TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE.Range_10UA, new R0PlusBetaParameters { R0 = 10000, Beta = 3950, T0 = 298.15 });
            var sh = _model.GetThermistorParameters(2, out var range);
            Assert.Equal(TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE.Range_10UA, range);
            Assert.Equal(1 / 298.15 - Math.Log(10000) / 3950, sh.A, 12);
            Assert.Equal(1 / 3950.0, sh.B, 12);
            Assert.Equal(0, sh.C + sh.D + sh.E + sh.F);
        }

        [Fact]
        public void TheChannelLogTellsOnceOfAFailureAndOnceOfTheReturn()
        {
            // CheckAndLog counts channels from zero and its messages count from one, so index 2 is
            // reported as Thermistor 3.
            var log = new LogService();
            var time = new DateTime(2026, 1, 2, 3, 4, 5);
            log.CheckAndLog(2, time, 21.5, "Thermistor");
            // -999 is a failure; the first one logs it and the repeat logs nothing.
            log.CheckAndLog(2, time, -999, "Thermistor");
            log.CheckAndLog(2, time, -999, "Thermistor");
            // Another channel's failure is tracked on its own and logged once.
            log.CheckAndLog(1, time, -999, "Thermistor");
            // The first normal reading after a failure logs the return once and the next logs
            // nothing, so six calls give three lines with no trailing newline.
            log.CheckAndLog(2, time, 22.0, "Thermistor");
            log.CheckAndLog(2, time, 22.5, "Thermistor");
            var lines = log.Log.Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("Thermistor 3 has failed", lines[0]);
            Assert.EndsWith("Thermistor 2 has failed", lines[1]);
            Assert.EndsWith("Thermistor 3 is back online", lines[2]);
        }
    }
}
