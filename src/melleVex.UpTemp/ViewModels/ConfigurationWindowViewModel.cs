/*
 * Builds the editable sensor setup of an upTEMP, shows its pages and writes it back. Init reads
 * every channel's flags, offsets and thermistor, thermocouple and RTD settings from the model into
 * ChannelSetting objects, then places the channels page and sets SensorType. Setting SensorType
 * creates or reuses the page for that type in the sensor region. Apply writes the setup in a fixed
 * order: sensor type, measured flags, the settings of the chosen type, then offsets. It publishes
 * OffsetsChangedEvent only after every write has succeeded. Init must run before SensorType can
 * show a page, because an empty Channels list stops ShowSensorPage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using CommonServiceLocator;
using melleVex.UpTemp.Localization;
using melleVex.UpTemp.Model;
using melleVex.UpTemp.Model.SensorConfiguration;
using melleVex.UpTemp.ViewModels.Events;
using melleVex.UpTemp.Views;
using MelleVex.Share.Controls;
using NLog;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Thorlabs.TLUP_32.Interop;

namespace melleVex.UpTemp.ViewModels
{
    /// <summary>
    /// The sensor setup of one channel as the configuration window edits it.
    /// </summary>
    public class ChannelSetting : BindableBase
    {
        private ThermistorModel _selectedThermistor;

        public ChannelSetting(ushort number, ThermistorModel userModel)
        {
            Number = number;
            // The user-defined model is appended after the built-in ones and starts selected, so
            // the parameters read from the device are shown first.
            ThermistorModels = ThermistorModel.BuiltIn.Concat(new[] { userModel }).ToArray();
            SelectedThermistor = userModel;
        }

        public ushort Number { get; }
        /// <summary>
        /// These properties raise no change notification; Init sets them in the object initializer
        /// before the channel enters Channels, and Apply reads them back.
        /// </summary>
        public bool Measured { get; set; }
        public double Offset { get; set; }
        public TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE ThermistorRange { get; set; }
        public TLUP_TEMP_TC_TYPE ThermocoupleType { get; set; }
        public TLUP_TEMP_RTD_TYPE RtdType { get; set; }
        public TLUP_TEMP_RTD_CURVE RtdCurve { get; set; }

        /// <summary>
        /// The built-in thermistors and the channel's own, editable one.
        /// </summary>
        public ThermistorModel[] ThermistorModels { get; }

        public ThermistorModel SelectedThermistor
        {
            get => _selectedThermistor;
            set
            {
                SetProperty(ref _selectedThermistor, value);
                // SetProperty's result is ignored, so Thermistor is rebuilt on every assignment,
                // even an unchanged one. Because Thermistor has no notifying setter, its change is
                // raised by hand.
                Thermistor = new ThermistorModelViewModel(value);
                OnPropertyChanged(nameof(Thermistor));
            }
        }

        public ThermistorModelViewModel Thermistor { get; private set; }
    }

    /// <summary>
    /// Edits the sensor type, the sensor settings of each channel, the measured channels and the
    /// offsets of an upTEMP, and writes them to the device on Apply. Its pages are shown in the
    /// window's regions: the settings of the active sensor type, and the channels with their offsets.
    /// </summary>
    public class ConfigurationWindowViewModel : BindableBase
    {
        public const string SensorRegionName = "SensorRegion";
        public const string ChannelRegionName = "ChannelRegion";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly UpTempLocalizationService _localizationService = UpTempLocalizationService.GetInstance();
        /// <summary>
        /// The IEventAggregator is resolved from ServiceLocator.Current at construction, so the
        /// locator must be configured before this view model is created.
        /// </summary>
        private readonly IEventAggregator _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
        /// <summary>
        /// Each sensor type gets one page, added to the region once and only activated again on
        /// later switches.
        /// </summary>
        private readonly Dictionary<TLUP_TEMP_SOURCE, UserControl> _sensorPages = new Dictionary<TLUP_TEMP_SOURCE, UserControl>();
        private readonly UpTempModel _model;
        private readonly IRegionManager _regionManager;
        private TLUP_TEMP_SOURCE _sensorType;

        public ConfigurationWindowViewModel(UpTempModel model, IRegionManager regionManager)
        {
            _model = model;
            _regionManager = regionManager;
        }

        public TLUP_TEMP_SOURCE[] SensorTypes { get; } = { TLUP_TEMP_SOURCE.Sens_8TH, TLUP_TEMP_SOURCE.Sens_8TC, TLUP_TEMP_SOURCE.Sens_4RTD };
        public Array ThermistorRanges { get; } = Enum.GetValues(typeof(TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE));
        public Array ThermocoupleTypes { get; } = Enum.GetValues(typeof(TLUP_TEMP_TC_TYPE));
        public Array RtdTypes { get; } = Enum.GetValues(typeof(TLUP_TEMP_RTD_TYPE));
        public Array RtdCurves { get; } = Enum.GetValues(typeof(TLUP_TEMP_RTD_CURVE));

        /// <summary>
        /// Init adds channels in order from 1, so index i holds channel i + 1.
        /// </summary>
        public ObservableCollection<ChannelSetting> Channels { get; } = new ObservableCollection<ChannelSetting>();

        /// <summary>
        /// The channels an RTD can be connected to.
        /// </summary>
        public IEnumerable<ChannelSetting> RtdChannels => Channels.Take(4);

        public TLUP_TEMP_SOURCE SensorType
        {
            get => _sensorType;
            set
            {
                SetProperty(ref _sensorType, value);
                // ShowSensorPage runs even when the value is unchanged; this lets Init show a page
                // when the device's type equals the field's default.
                ShowSensorPage();
            }
        }

        /// <summary>
        /// Reads the current setup from the device and shows the pages; runs once the window is
        /// loaded, when its regions exist.
        /// </summary>
        public void Init()
        {
            // Each byte is one channel's flag, at index channel - 1; only a value of exactly 1
            // counts as measured.
            var flags = new byte[Constants.MaxChannelCount];
            _model.GetChannelAvailable(flags);
            var offsets = _model.GetOffsets();
            for (ushort channel = 1; channel <= Constants.MaxChannelCount; channel++)
            {
                // The device's thermistor parameters go into a user-defined model named with the
                // localized string, and that model is preselected for the channel.
                var thermistor = _model.GetThermistorParameters(channel, out var range);
                _model.GetRtdConfiguration(channel, out var rtdType, out var rtdCurve);
                Channels.Add(new ChannelSetting(channel, new ThermistorModel { Name = _localizationService.GetLocalizationString(UpTempLocalizationKey.UserDefined), Parameters = thermistor })
                {
                    Measured = flags[channel - 1] == 1,
                    Offset = offsets[channel - 1],
                    ThermistorRange = range,
                    ThermocoupleType = _model.GetThermocoupleType(channel),
                    RtdType = rtdType,
                    RtdCurve = rtdCurve,
                });
            }
            // RtdChannels is computed from Channels, so bindings are told to query it again once
            // all channels exist.
            OnPropertyChanged(nameof(RtdChannels));

            var channelRegion = _regionManager.Regions[ChannelRegionName];
            var channelPage = new ChannelsPage { DataContext = this };
            channelRegion.Add(channelPage);
            channelRegion.Activate(channelPage);
            // SensorType is set last, after Channels is filled, so ShowSensorPage passes its guard
            // and shows the page of the device's current type.
            SensorType = _model.GetSensorType();
        }

        private void ShowSensorPage()
        {
            // A SensorType set before Init, for example by a binding, builds no page.
            if (Channels.Count == 0)
                return;
            if (!_sensorPages.TryGetValue(_sensorType, out var page))
            {
                // Sens_8TC maps to the thermocouple page and Sens_4RTD to the RTD page; any other
                // type falls back to the thermistor page.
                page = _sensorType == TLUP_TEMP_SOURCE.Sens_8TC ? new ThermocouplePage()
                    : _sensorType == TLUP_TEMP_SOURCE.Sens_4RTD ? new RtdPage() : (UserControl)new ThermistorPage();
                page.DataContext = this;
                _sensorPages[_sensorType] = page;
                _regionManager.Regions[SensorRegionName].Add(page);
            }
            _regionManager.Regions[SensorRegionName].Activate(page);
        }

        /// <summary>
        /// Writes the setup to the device and publishes the offsets; false, after a message, when the
        /// device refused it.
        /// </summary>
        public bool Apply()
        {
            try
            {
                // An exception in any write stops the remaining ones; the writes that came before
                // it stay on the device.
                _model.SetSensorType(_sensorType);
                // Under Sens_4RTD a measured channel 5 is written as 0 and a measured channel 3 as
                // 1. Under the other types the flag is just Measured.
                _model.SetChannelAvailable(Channels.Select(c => (byte)(c.Measured && (_sensorType != TLUP_TEMP_SOURCE.Sens_4RTD || c.Number <= 4) ? 1 : 0)).ToArray());
                foreach (var channel in Channels)
                {
                    // Only the settings of the chosen sensor type are written; with RTD, only
                    // channels 1 to 4 are written. Settings of the other types stay as the device
                    // has them.
                    if (_sensorType == TLUP_TEMP_SOURCE.Sens_8TH)
                        _model.SetThermistorParameters(channel.Number, channel.ThermistorRange, channel.SelectedThermistor.Parameters);
                    else if (_sensorType == TLUP_TEMP_SOURCE.Sens_8TC)
                        _model.SetThermocoupleType(channel.Number, channel.ThermocoupleType);
                    else if (channel.Number <= 4)
                        _model.SetRtdConfiguration(channel.Number, channel.RtdType, channel.RtdCurve);
                }
                // The same array, indexed channel - 1, goes to the device and into the event.
                var offsets = Channels.Select(c => c.Offset).ToArray();
                _model.SetOffsets(offsets);
                _eventAggregator.GetEvent<OffsetsChangedEvent>().Publish(new OffsetsChangedEventArgs { SerialNumber = _model.SerialNumber, Values = offsets });
                return true;
            }
            catch (Exception exception)
            {
                // The failure is logged and shown, and false is returned; ConfigurationWindow's
                // OnOk then leaves the window open.
                logger.Error(exception, "Apply configuration failed");
                MessageBox.Show(_localizationService.GetLocalizationString(UpTempLocalizationKey.ApplyConfigFailed),
                    _localizationService.GetLocalizationString(UpTempLocalizationKey.Error));
                return false;
            }
        }
    }
}
