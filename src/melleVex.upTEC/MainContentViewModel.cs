/*
 * Binds a temperature controller device, reached through the injected UpTECModel, to a WPF view.
 * Each settable value is written to the device and then read back, and device status events start
 * or stop a System.Timers.Timer that samples temperature, current and voltage once per cycle time.
 * Each timer tick stores a deviation, a temperature and a current sample with one shared timestamp
 * in the model's DataCollection and queues work on a GroupTask, whose handler copies every sample
 * not yet plotted into seven chart data series and scrolls the visible time window. Temperatures
 * are held in Celsius and appended to Celsius, Fahrenheit and Kelvin series at the same time, so a
 * unit change only swaps which series the view binds to. StopTask halts sampling and inserts NaN
 * gap markers, and failing device calls go through ExecuteCommand or ExecuteCommandOneMessageBox,
 * which stop sampling, show a message and log the error.
 */
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.ChartModifiers;
using Abt.Controls.SciChart.Model.DataSeries;
using CommonServiceLocator;
using Microsoft.Win32;
using NLog;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Thorlabs.TLUP_32.Interop;
using melleVex.upTEC.Localization;
using melleVex.upTEC.Model;
using MelleVex.Share;
using MelleVex.Share.Common;
using MelleVex.Share.Common.Helper;
using MelleVex.Share.Controls;
using MelleVex.Share.Events;
using MelleVex.Share.Localization;
using MelleVex.Share.Services;
using MessageBox = MelleVex.Share.Controls.MessageBox;

namespace melleVex.upTEC.ViewModels
{
    public class MainContentViewModel : BindableBase
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private IEventAggregator _eventAggregator;

        /// <summary>
        /// Both are process-wide singletons shared with the rest of the application; guiManager
        /// supplies per-serial-number chart settings and is saved when the device closes.
        /// </summary>
        private static GUIConfigurationManager guiManager = GUIConfigurationManager.GetInstance();
        private static UpTecLocalizationService _localizationService = UpTecLocalizationService.GetInstance();

        #region Properties

        /// <summary>
        /// Set from the sign of the measured current on every timer tick; the default of true only
        /// holds until the first sample arrives.
        /// </summary>
        private bool _isHeating = true;
        public string StatusDescription => _isHeating ? _localizationService.GetLocalizationString(UpTecLocalizationKey.Heating) : _localizationService.GetLocalizationString(UpTecLocalizationKey.Cooling);

        /// <summary>
        /// Is TempController in heating mode?
        /// </summary>
        public bool IsHeating
        {
            get => _isHeating;
            // The equality check keeps a steady reading from raising two change notifications
            // every tick, because StatusDescription is raised by hand right after SetProperty.
            set
            {
                if (_isHeating == value)
                {
                    return;
                }

                SetProperty(ref _isHeating, value);
                OnPropertyChanged(nameof(StatusDescription));
            }
        }

        /// <summary>
        /// Sets how far the chart may zoom in; it is set to two cycle times after a PID write, and
        /// to one cycle time when the device opens or a configuration loads.
        /// </summary>
        public TimeSpan _zoomConstrain = TimeSpan.Zero;

        /// <summary>
        /// Can't zoom chart more than 2 cycleTime
        /// </summary>
        public TimeSpan ZoomConstrain
        {
            get => _zoomConstrain;
            set
            {
                SetProperty(ref _zoomConstrain, value);
            }
        }

        private double _setTemperature = 26.5;

        /// <summary>
        /// Gets or sets the set temperature
        /// </summary>
        public double SetTemperature
        {
            get => _setTemperature;
            set
            {
                // An unchanged value returns early, so re-binding the same number sends nothing to
                // the device.
                if (value == _setTemperature)
                {
                    return;
                }

                // Writes the requested value, then reads back what the device now reports. If the
                // write fails, the read-back still runs. If the read fails, _setTemperature keeps
                // its old value. Either failure stops sampling through ExecuteCommand.
                ExecuteCommand(() =>
                {
                    _upTEC.SetTecTemperature(value);
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SetSetTempFailed));

                ExecuteCommand(() =>
                {
                    _setTemperature = _upTEC.GetTecTemperature();
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetSetTempAfterSetFailed));

                //Whether there's exception or not, convert it
                switch (temperatureUnitService.CurrentUnit)
                {
                    // The device works in the current display unit, so the read-back value is
                    // converted to Celsius here; for example 77 in Fahrenheit becomes 25, and
                    // 298.15 in Kelvin becomes 25. An unknown unit leaves the previous Celsius
                    // value in place.
                    case DegreeUnit.Celsius:
                        SetTemperatureInCelsius = _setTemperature;
                        break;

                    case DegreeUnit.Fahrenheit:
                        SetTemperatureInCelsius = TemperatureUnitService.GetCelsiusFromFahrenheit(_setTemperature);
                        break;

                    case DegreeUnit.Kelvin:
                        SetTemperatureInCelsius = TemperatureUnitService.GetCelsiusFromKelvin(_setTemperature);
                        break;
                }

                OnPropertyChanged(nameof(SetTemperature));
                OnPropertyChanged(nameof(SetTemperatureInCelsius));
            }
        }

        /// <summary>
        /// Gets the minimum temperature
        /// </summary>
        public double MinTemperature => _upTEC.SetedTemperatureMin;

        /// <summary>
        /// Gets the maxmum temperature
        /// </summary>
        public double MaxTemperature => _upTEC.SetedTemperatureMax;

        /// <summary>
        /// Celsius copy of the set point that Timer_Elapsed subtracts from the Celsius measurement
        /// to get the deviation sample; it must be refreshed whenever _setTemperature or the unit
        /// changes, or deviations are computed against a stale baseline.
        /// </summary>
        public double SetTemperatureInCelsius { get; private set; }

        public string TemperatureUnitStr => temperatureUnitService.CurrentUnit.GetSymbol();

        private double _measuredTemperature = 30.2;

        /// <summary>
        /// Gets or sets the measured temperature
        /// </summary>
        public double MeasuredTemperature
        {
            get => _measuredTemperature;
            set => SetProperty(ref _measuredTemperature, value);
        }

        private double _current = 50.65;

        /// <summary>
        /// Gets or sets the measured current
        /// </summary>
        public double Current
        {
            get => _current;
            set => SetProperty(ref _current, value);
        }

        private double _voltage = 4.95;

        /// <summary>
        /// Gets or sets the measured voltage
        /// </summary>
        public double Voltage
        {
            get => _voltage;
            set => SetProperty(ref _voltage, value);
        }

        private double _power = 0.25;

        /// <summary>
        /// Gets or sets the measured power
        /// </summary>
        public double Power
        {
            get => _power;
            set => SetProperty(ref _power, value);
        }

        /// <summary>
        /// Gets or sets the current limit
        /// </summary>
        private double _currentLimit = 1d;

        /// <summary>
        /// Unlike SetTemperature there is no equality check, so every assignment from the view
        /// causes one write and one read on the device.
        /// </summary>
        public double CurrentLimit
        {
            get => _currentLimit;
            set
            {
                // Write-then-read keeps the bound value equal to what the device reports after the
                // write, not to what was typed; a failure in either call leaves _currentLimit at
                // whatever it last held.
                ExecuteCommand(() =>
                {
                    _upTEC.SetCurrentLimit(value);
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SetCurrentLimitFailed));

                ExecuteCommand(() =>
                {
                    _currentLimit = _upTEC.GetCurrentLimit();
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetCurrentLimitAfterSetFailed));

                OnPropertyChanged(nameof(CurrentLimit));
            }
        }

        /// <summary>
        /// Gets the maximum value of current limit
        /// </summary>
        public double CurrentLimitMax => _upTEC.CurrentLimitMax;

        /// <summary>
        /// Gets the minimum value of current limit
        /// </summary>
        public double CurrentLimitMin => _upTEC.CurrentLimitMin;

        /// <summary>
        /// Gets or sets the voltage limit
        /// </summary>
        private double _voltageLimit;

        public double VoltageLimit
        {
            get => _voltageLimit;
            set
            {
                // Follows the same write-then-read order as CurrentLimit: a failed write is still
                // followed by a read, and a failed read keeps the previous limit.
                ExecuteCommand(() =>
                {
                    _upTEC.SetVoltageLimit(value);
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SetVoltageLimitFailed));
                ExecuteCommand(() =>
                {
                    _voltageLimit = _upTEC.GetVoltageLimit();
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetVoltageLimitAfterSetFailed));
                OnPropertyChanged(nameof(VoltageLimit));
            }
        }

        /// <summary>
        /// Gets the maximum value of voltage limit
        /// </summary>
        public double VoltageLimitMax => _upTEC.VoltageLimitMax;

        /// <summary>
        /// Gets the minimum value of voltage limit
        /// </summary>
        public double VoltageLimitMin => _upTEC.VoltageLimitMin;

        private Polarity _polarity;

        /// <summary>
        /// Gets or sets the polarity
        /// </summary>
        public Polarity Polarity
        {
            get => _polarity;
            set
            {
                ExecuteCommand(() =>
                {
                    // The device takes polarity as a boolean, with true meaning Positive; the
                    // read-back below uses the same mapping.
                    _upTEC.SetPolarity(value == Polarity.Positive);
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SetPolarityFailed));

                // temp starts as Positive, so if the read-back throws, _polarity becomes Positive
                // whatever value was requested.
                Polarity temp = Polarity.Positive;
                ExecuteCommand(() =>
                {
                    temp = _upTEC.GetPolarity() ? Polarity.Positive : Polarity.Negative;
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetPolarityAfterSetFailed));
                _polarity = temp;
                OnPropertyChanged(nameof(Polarity));
            }
        }

        private double _tempWindow = 1d;

        /// <summary>
        /// Gets or sets the temperature window, is a percentage
        /// </summary>
        public double TempWindow
        {
            get => _tempWindow;
            set
            {
                // The protection window uses the same write-then-read pattern; the unit-change
                // handler also re-reads it, because it is expressed in the active temperature
                // unit.
                ExecuteCommand(() =>
                {
                    _upTEC.SetTecTempProtWindow(value);
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SetTempWindowFailed));
                ExecuteCommand(() =>
                {
                    _tempWindow = _upTEC.GetTecTempProtWindow();
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetTempWindowAfterSetFailed));
                OnPropertyChanged(nameof(TempWindow));
            }
        }

        /// <summary>
        /// Gets the max temperature window
        /// </summary>
        public double TempWindowMax => _upTEC.ProtWindowMax;

        /// <summary>
        /// Gets the min temperature window
        /// </summary>
        public double TempWindowMin => _upTEC.ProtWindowMin;

        private double _timeDelay = 25d;

        /// <summary>
        /// Gets or sets the time delay
        /// </summary>
        public double TimeDelay
        {
            get => _timeDelay;
            set
            {
                // The delay setter writes with SetTecTempProtDelay but reads back with
                // GetTecTempPortDelay, the same getter used when the device opens and when a
                // configuration loads.
                ExecuteCommand(() =>
                {
                    _upTEC.SetTecTempProtDelay(value);
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SetTimeDelayFailed));

                ExecuteCommand(() =>
                {
                    _timeDelay = _upTEC.GetTecTempPortDelay();
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetTimeDelayAfterSetFailed));
                OnPropertyChanged(nameof(TimeDelay));
            }
        }

        /// <summary>
        /// Gets the max time delay
        /// </summary>
        public double TimeDelayMax => _upTEC.ProtDelayMax;

        /// <summary>
        /// Gets the min time delay
        /// </summary>
        public double TimeDelayMin => _upTEC.ProtDelayMin;

        private double _pShare;

        /// <summary>
        /// Gets or sets the PID, perportional control
        /// </summary>
        public double PShare
        {
            get => _pShare;
            set
            {
                // The four PID values are always sent together, so one changed field causes
                // SetPidParameters to resend all of them, including the three that did not change.
                if (_pShare == value)
                {
                    return;
                }

                _pShare = value;
                SetPidParameters();
            }
        }

        /// <summary>
        /// Gets the max PID, perportional control
        /// </summary>
        public double PShareMax => _upTEC.PMax;

        /// <summary>
        /// Gets the min PID, perportional control
        /// </summary>
        public double PShareMin => _upTEC.PMin;

        private double _iShare;

        /// <summary>
        /// Gets or sets the PID, integration control
        /// </summary>
        public double IShare
        {
            get => _iShare;
            set
            {
                if (_iShare == value)
                {
                    return;
                }

                _iShare = value;
                SetPidParameters();
            }
        }

        /// <summary>
        /// Gets the max PID, integration control
        /// </summary>
        public double IShareMax => _upTEC.IMax;

        /// <summary>
        /// Gets the min PID, integration control
        /// </summary>
        public double IShareMin => _upTEC.IMin;

        private double _dShare;

        /// <summary>
        /// Gets or sets the PID, differentiator control
        /// </summary>
        public double DShare
        {
            get => _dShare;
            set
            {
                if (_dShare == value)
                {
                    return;
                }

                _dShare = value;
                SetPidParameters();
            }
        }

        /// <summary>
        /// Gets the max PID, differentiator control
        /// </summary>
        public double DShareMax => _upTEC.DMax;

        /// <summary>
        /// Gets the min PID, differentiator control
        /// </summary>
        public double DShareMin => _upTEC.DMin;

        private double _cycleTime;

        /// <summary>
        /// Gets or sets the cycle time in seconds
        /// </summary>
        public double CycleTime
        {
            get => _cycleTime;
            set
            {
                if (_cycleTime == value)
                {
                    return;
                }

                _cycleTime = value;
                // SetPidParameters runs first so that the timer interval below uses the cycle time
                // as read back from the device, in seconds converted to milliseconds: 0.5 s gives
                // 500 ms.
                SetPidParameters();

                // The interval will be changed later, but need to restart timer since everytime
                // a new data is retrieved
                _timer.Interval = _cycleTime * 1000;
            }
        }

        /// <summary>
        /// Gets the max cycle time in seconds
        /// </summary>
        public double CycleTimeMax => _upTEC.CycleTimeMax;

        /// <summary>
        /// Gets the min cycle time in seconds
        /// </summary>
        public double CycleTimeMin => _upTEC.CycleTimeMin;

        /// <summary>
        /// Sets the PID parameters
        /// </summary>
        private void SetPidParameters()
        {
            // Sends P, I, D and cycle time in one call, then reads all four back into their fields
            // through out parameters, so a value the device changed or rejected overwrites the
            // local one before the four notifications are raised. With a cycle time of 0.5 s the
            // zoom limit below becomes 1000 ms.
            ExecuteCommand(() =>
            {
                _upTEC.SetTecPidParams(_pShare, _iShare, _dShare, _cycleTime);
            }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SetPIDParaFailed));
            ExecuteCommand(() =>
            {
                _upTEC.GetTecPidParams(out _pShare, out _iShare, out _dShare, out _cycleTime);
            }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetPIDParaAfterSetFailed));

            OnPropertyChanged(nameof(PShare));
            OnPropertyChanged(nameof(IShare));
            OnPropertyChanged(nameof(DShare));
            OnPropertyChanged(nameof(CycleTime));

            // Also need to update ZoomConstrain since cycle time(chart refresh rate) may be changed
            ZoomConstrain = TimeSpan.FromMilliseconds(_cycleTime * 1000 * 2);
        }

        private double _periodDuration = 50d;

        /// <summary>
        /// Gets or sets the critical period duration in seconds
        /// </summary>
        public double PeriodDuration
        {
            get => _periodDuration;
            set
            {
                // SetProperty notifies the view before the device call. The read-back in
                // SetCriticalGainAndPeriodDuration then overwrites _periodDuration, and no second
                // notification follows for it.
                SetProperty(ref _periodDuration, value);
                SetCriticalGainAndPeriodDuration();
            }
        }

        /// <summary>
        /// Gets the max critical period duration in seconds
        /// </summary>
        public double PeriodDurationMax => _upTEC.PeriodDurationMax;

        /// <summary>
        /// Gets the min critical period duration in seconds
        /// </summary>
        public double PeriodDurationMin => _upTEC.PeriodDurationMin;

        private double _gain;

        /// <summary>
        /// Gets or sets the critical gain Pk
        /// </summary>
        public double Gain
        {
            get => _gain;
            set
            {
                SetProperty(ref _gain, value);
                SetCriticalGainAndPeriodDuration();
            }
        }

        /// <summary>
        /// Gets the max critical gain Pk
        /// </summary>
        public double GainMax => _upTEC.GainMax;

        /// <summary>
        /// Gets the min critical gain Pk
        /// </summary>
        public double GainMin => _upTEC.GainMin;

        /// <summary>
        /// Sets the critical period duration period and gain
        /// </summary>
        private void SetCriticalGainAndPeriodDuration()
        {
            // Sends the gain and period duration as a pair and reads the pair back. The PID
            // parameters are then re-read too, so that after this write the view shows whatever
            // PID values the device now holds.
            ExecuteCommand(() =>
            {
                _upTEC.SetCriticalGainAndDuration(_gain, _periodDuration);
            }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SetCriticalGainDurationFailed));

            ExecuteCommand(() =>
            {
                _upTEC.GetCriticalGainAndDuration(out _gain, out _periodDuration);
            }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetCriticalGainDurationAfterSetFailed));

            ExecuteCommand(() =>
            {
                _upTEC.GetTecPidParams(out _pShare, out _iShare, out _dShare, out _cycleTime);
            }, _localizationService.GetLocalizationString(UpTecLocalizationKey.GetPIDParaAfterSetFailed));

            OnPropertyChanged(nameof(PShare));
            OnPropertyChanged(nameof(IShare));
            OnPropertyChanged(nameof(DShare));
            OnPropertyChanged(nameof(CycleTime));
        }

        public string TemperatureRange
        {
            get
            {
                // Every time the view reads this getter it asks the device to refresh its range
                // and clamps _setTemperature into it, without writing the clamped value to the
                // device. For example, a set point of 50 with a range of 15 to 45 is shown as 45,
                // and the string reads "15 ~ 45", each number followed by the unit symbol.
                var tempSymbl = temperatureUnitService.CurrentUnit.GetSymbol();

                // A failure here goes through ExecuteCommand, which stops sampling and shows a
                // message; the string is still built from whatever range the model then holds.
                ExecuteCommand(() =>
                {
                    _upTEC.UpdateTemperatureRange();
                }, _localizationService.GetLocalizationString(UpTecLocalizationKey.UpdateTempRangeFailed));

                if (_setTemperature <= MinTemperature)
                {
                    _setTemperature = MinTemperature;
                }

                if (_setTemperature >= MaxTemperature)
                {
                    _setTemperature = MaxTemperature;
                }

                OnPropertyChanged(nameof(MinTemperature));
                OnPropertyChanged(nameof(MaxTemperature));

                return $"{_upTEC.SetedTemperatureMin}{tempSymbl} ~ {_upTEC.SetedTemperatureMax}{tempSymbl}";
            }
        }

        /// <summary>
        /// Gets the COM port that the device connected to
        /// </summary>
        public string ComPort => _upTEC.COMPort;

        /// <summary>
        /// Gets the firmware version of the TELDXXX
        /// </summary>
        public string Version => _upTEC.FirmwareVersion;

        /// <summary>
        /// Gets the serial number of the TELDXXX
        /// </summary>
        public string UUID => _upTEC.SerialNumber;

        /// <summary>
        /// Gets the temperature deviation data series
        /// </summary>
        public IDataSeries<DateTime, double> TemperatureDeviationDataSeries
        {
            get
            {
                // Returns one of three series filled in parallel; any unit other than Fahrenheit
                // or Kelvin falls back to the Celsius series.
                switch (temperatureUnitService.CurrentUnit)
                {
                    case DegreeUnit.Celsius:
                    default:
                        return _temperatureDeviationDataSeries;

                    case DegreeUnit.Fahrenheit:
                        return _temperatureDeviationDataSeriesF;

                    case DegreeUnit.Kelvin:
                        return _temperatureDeviationDataSeriesK;
                }
            }
        }

        /// <summary>
        /// Gets the temperature deviation axis title
        /// </summary>
        public string TemperatureDeviationAxisTitle => _localizationService.GetLocalizationString(UpTecLocalizationKey.TemperatureDeviation) + " [ " + temperatureUnitService.CurrentUnit.GetSymbol() + " ]";

        /// <summary>
        /// Gets the temperature axis title
        /// </summary>
        public string TemperatureAxisTitle => _localizationService.GetLocalizationString(UpTecLocalizationKey.Temperature) + " [ " + temperatureUnitService.CurrentUnit.GetSymbol() + " ]";

        /// <summary>
        /// Gets the current axis title
        /// </summary>
        public string CurrentAxisTitle => _localizationService.GetLocalizationString(UpTecLocalizationKey.Current) + " [ A ]";

        /// <summary>
        /// Gets the temperature data series
        /// </summary>
        public IDataSeries<DateTime, double> TemperatureDataSeries
        {
            get
            {
                switch (temperatureUnitService.CurrentUnit)
                {
                    case DegreeUnit.Celsius:
                    default:
                        return _temperatureDataSeries;

                    case DegreeUnit.Fahrenheit:
                        return _temperatureDataSeriesF;

                    case DegreeUnit.Kelvin:
                        return _temperatureDataSeriesK;
                }
            }
        }

        /// <summary>
        /// Gets the current data series
        /// </summary>
        public IDataSeries<DateTime, double> CurrentDataSeries => _currentDataSeries;

        /// <summary>
        /// Subscribed in the constructor and unsubscribed on CloseComplete; its CurrentUnit decides
        /// the conversion of every reading and which series the view binds to.
        /// </summary>
        private TemperatureUnitService temperatureUnitService = TemperatureUnitService.GetInstance();

        /// <summary>
        /// The deviation and temperature series exist once per unit and are filled side by side, so
        /// each holds the same points in the same order; SaveCommandExecute depends on that when it
        /// reads them by index next to CurrentDataSeries.
        /// </summary>
        private IDataSeries<DateTime, double> _temperatureDeviationDataSeries = new XyDataSeries<DateTime, double> { SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.TemperatureDeviation) };
        private IDataSeries<DateTime, double> _temperatureDeviationDataSeriesF = new XyDataSeries<DateTime, double> { SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.TemperatureDeviation) };
        private IDataSeries<DateTime, double> _temperatureDeviationDataSeriesK = new XyDataSeries<DateTime, double> { SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.TemperatureDeviation) };
        private IDataSeries<DateTime, double> _temperatureDataSeries = new XyDataSeries<DateTime, double> { SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.Temperature) };
        private IDataSeries<DateTime, double> _temperatureDataSeriesF = new XyDataSeries<DateTime, double> { SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.Temperature) };
        private IDataSeries<DateTime, double> _temperatureDataSeriesK = new XyDataSeries<DateTime, double> { SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.Temperature) };

        /// <summary>
        /// Current is always shown in amperes, so it has a single series with no unit variants.
        /// </summary>
        private IDataSeries<DateTime, double> _currentDataSeries = new XyDataSeries<DateTime, double> { SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.Current) };

        private ModifierGroup _modifierGroup;

        /// <summary>
        /// Gets or sets the chart modifier group
        /// </summary>
        public ModifierGroup ModifierGroup
        {
            get => _modifierGroup;
            set => SetProperty(ref _modifierGroup, value);
        }

        private UpTECModel _upTEC;

        /// <summary>
        /// Runs when the user changes the unit. It tells the device the new unit, makes the view
        /// rebind the matching series, titles and range, then re-reads the set point and protection
        /// window, whose values are now in the new unit. Any exception stops sampling, shows a
        /// message and logs it.
        /// </summary>
        private void TemperatureUnitService_TemperatureUnitChangedEvent(object sender, TemperatureUnitChangedEventArgs e)
        {
            try
            {
                SetTemperatureUnit();

                OnPropertyChanged(nameof(TemperatureDataSeries));
                OnPropertyChanged(nameof(TemperatureDeviationDataSeries));
                OnPropertyChanged(nameof(TemperatureDeviationAxisTitle));
                OnPropertyChanged(nameof(TemperatureAxisTitle));
                OnPropertyChanged(nameof(TemperatureUnitStr));
                OnPropertyChanged(nameof(TemperatureRange));

                // The set point is re-read because the device now reports it in the new unit;
                // SetTemperatureInCelsius is recomputed from it so that new deviation samples stay
                // consistent with earlier ones.
                _setTemperature = _upTEC.GetTecTemperature();
                SetTemperatureInCelsius = _setTemperature;
                if (temperatureUnitService.CurrentUnit == DegreeUnit.Fahrenheit)
                {
                    SetTemperatureInCelsius = TemperatureUnitService.GetCelsiusFromFahrenheit(_setTemperature);
                }
                else if (temperatureUnitService.CurrentUnit == DegreeUnit.Kelvin)
                {
                    SetTemperatureInCelsius = TemperatureUnitService.GetCelsiusFromKelvin(_setTemperature);
                }
                OnPropertyChanged(nameof(SetTemperature));
                OnPropertyChanged(nameof(SetTemperatureInCelsius));

                _tempWindow = _upTEC.GetTecTempProtWindow();
                OnPropertyChanged(nameof(TempWindow));
            }
            catch (Exception ex)
            {
                StopTask();
                ShowMessage(_localizationService.GetLocalizationString(UpTecLocalizationKey.SetTempUnitFailed));
                LogError(ex, "Set temperature unit failed");
            }
        }

        /// <summary>
        /// When the application exits, chart appending is paused before the device is closed, so a
        /// queued GroupTask run does not read the device after Close.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            _groupTask.Pause();
            _upTEC.Close();
        }

        private bool _deviceOpened = false;

        /// <summary>
        /// Raised as true when sampling starts and false when StopTask runs;
        /// SwitchToggleCommandExecute reads it to decide between starting and stopping.
        /// </summary>
        public bool DeviceOpened { get => _deviceOpened; set => SetProperty(ref _deviceOpened, value); }

        /// <summary>
        /// Characterizes the max value of time series for chart
        /// </summary>
        private DateTime _rangeMax;

        /// <summary>
        /// Placeholder window one second wide until the first GroupTask run replaces it with a
        /// window based on the data.
        /// </summary>
        private DateRange _visibleRange = new DateRange(DateTime.Now, DateTime.Now.AddSeconds(1d));

        /// <summary>
        /// Width of the scrolling window: 10 s until the device opens, then the per-device value
        /// from the GUI configuration, then whatever span the user last zoomed or scrolled to.
        /// </summary>
        private TimeSpan _duration = new TimeSpan(0, 0, 10);

        /// <summary>
        /// Gets Or sets the coordinates of the objects that are currently visible
        /// </summary>
        public DateRange VisibleRange
        {
            get => _visibleRange;
            // The view calls this on every zoom, scroll or rubber-band drag. The range is clamped
            // to the plotted data, the span is kept as the new scrolling width, and chart
            // appending is paused while the user looks at older data. Example: start 10:00:00,
            // last point 10:00:30, request 09:59:50 to 10:00:40 gives 10:00:00 to 10:00:30 and a
            // _duration of 30 s.
            set
            {
                //Avoid continuation zoom , scroll , rubberband operation
                if (_indexOfDataInChart == 0)
                {
                    return;
                }

                //If zoomin func called , the min value of value will be DateTime.Max,that will cause Exception.
                if (value.Min < _startTime && _startTime < value.Max)
                {
                    // The clamp only applies when the request straddles the start time; a range
                    // lying wholly before or after it passes through unchanged.
                    value.Min = (DateTime)_startTime;
                }

                //Avoid characterize the max value of time series to big
                if (value.Max > _rangeMax && _rangeMax > value.Min)
                {
                    value.Max = _rangeMax;
                }

                // Clamping can collapse the range to a single instant, for example when both ends
                // fall outside the data on one side; a zero-width range is dropped.
                if (value.Min == value.Max)
                {
                    return;
                }

                SetProperty(ref _visibleRange, value);
                _duration = _visibleRange.Max - _visibleRange.Min;

                //Indicates pause button has been pressed
                if (_manualStop)
                {
                    return;
                }

                //Avoid gererated dataunit has not been added to the dataseries
                if (_visibleRange.Max.LessThan(_upTEC.DataCollection[0].Item2[_indexOfDataInChart - 1].Item1))
                {
                    // Pauses appending when the visible maximum lies before the time of the last
                    // point already in the chart (compared with LessThan); index
                    // _indexOfDataInChart - 1 is valid because the check at the top returns when
                    // the index is 0. Timer sampling continues, and the samples collected
                    // meanwhile are appended on resume.
                    _groupTask.Pause();
                    return;
                }
                else
                {
                    // Resumes appending once the view reaches the newest point again;
                    // GroupTask_Task then appends every sample from _indexOfDataInChart on, so
                    // none are lost while paused.
                    _groupTask.Resume();
                }
            }
        }
        /// <summary>
        /// True while view mode is on; the VisibleRange setter then still accepts zoom and scroll
        /// but never pauses or resumes the GroupTask.
        /// </summary>
        private bool _manualStop;

        /// <summary>
        /// Sets the view mode
        /// </summary>
        /// <param name="isViewMode"></param>
        public void SetViewMode(bool isViewMode)
        {
            // Entering view mode only pauses chart appending; the timer keeps sampling into
            // DataCollection, so the backlog appears when view mode ends.
            if (isViewMode)
            {
                _groupTask.Pause();
                _manualStop = true;

                return;
            }
            _manualStop = false;
            // Assigning the current range again runs the setter's logic, which resumes appending
            // if the window shows the newest point and otherwise leaves it paused until the user
            // scrolls there.
            VisibleRange = _visibleRange;
        }

        #endregion Properties

        #region ICommands

        /// <summary>
        /// Gets the Clear command
        /// </summary>
        public ICommand ClearCommand { get; private set; }

        /// <summary>
        /// Gets the Save command
        /// </summary>
        public ICommand SaveCommand { get; private set; }

        /// <summary>
        /// Gets the switch toggle command
        /// </summary>
        public ICommand SwitchToggleCommand { get; private set; }

        /// <summary>
        /// Gets the SaveToDevice command
        /// </summary>
        public ICommand SaveToDeviceCommand { get; private set; }

        #endregion ICommands

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the MainContentViewModel class
        /// </summary>
        /// <param name="upTEC">The TELDXXX object</param>
        public MainContentViewModel(UpTECModel upTEC)
        {
            // Subscriptions only are set up here; the commands are created when
            // OpenNetworkComplete is handled, so until then the four ICommand properties are null.
            _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();

            _upTEC = upTEC;

            // These handlers hold references to this instance until the CloseComplete status
            // removes them.
            temperatureUnitService.TemperatureUnitChangedEvent += TemperatureUnitService_TemperatureUnitChangedEvent;
            _upTEC.PlatformSequenceEvent += _upTEC_PlatformSequenceEvent;
            Application.Current.Exit += Current_Exit;

            // The timer has no interval yet; OpenNetworkComplete sets it from the device's cycle
            // time before QueryData starts it.
            _timer.Elapsed += Timer_Elapsed;
            _groupTask.Task += GroupTask_Task;

            // A language change only renames the series and titles; the data points are left as
            // they are.
            LocalizationServiceTemplate<UpTecLocalizationKey>.LanguageChangedEvent += UpTecLocalizationService_LanguageChangedEvent;
        }

        private void UpTecLocalizationService_LanguageChangedEvent(object sender, LanguageChangedEventArgs e)
        {
            OnPropertyChanged(nameof(StatusDescription));
            OnPropertyChanged(nameof(TemperatureDeviationAxisTitle));
            OnPropertyChanged(nameof(TemperatureAxisTitle));
            OnPropertyChanged(nameof(CurrentAxisTitle));

            _temperatureDataSeries.SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.Temperature);
            _temperatureDataSeriesF.SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.Temperature);
            _temperatureDataSeriesK.SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.Temperature);
            _currentDataSeries.SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.Current);

            _temperatureDeviationDataSeries.SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.TemperatureDeviation);
            _temperatureDeviationDataSeriesF.SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.TemperatureDeviation);
            _temperatureDeviationDataSeriesK.SeriesName = _localizationService.GetLocalizationString(UpTecLocalizationKey.TemperatureDeviation);
        }

        /// <summary>
        /// Gates ShowMessage and ShowOneMessage: once the device reports an error or a close, or
        /// initialisation fails, further failures are logged but show no message.
        /// </summary>
        private bool _isDeviceWorking = true;
        /// <summary>
        /// Guard flag used by ShowOneMessage to avoid stacking message boxes from repeated timer
        /// failures.
        /// </summary>
        private bool _messageShowed;
        /// <summary>
        /// Captures the dispatcher of the thread that builds the view model, so message boxes
        /// raised from timer threads run on that thread.
        /// </summary>
        private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        #endregion Constructor

        #region Methods

        #region EventHandls

        /// <summary>
        /// Runs the device lifecycle. Network open reads every setting and starts sampling. Device
        /// open or a new set temperature restarts sampling. Error and device close stop it; device
        /// close also saves the GUI configuration. The final close removes every subscription made
        /// in the constructor.
        /// </summary>
        private void _upTEC_PlatformSequenceEvent(object sender, DeviceStatusChangedEventArgs args)
        {
            switch (args.DeviceStatus)
            {
                case DeviceStatusChangedEventArgs.Status.OpenNetworkComplete:
                    {
                        // The flag is set before the reads so that an initialisation failure still
                        // shows its message; the catch then clears it.
                        _isDeviceWorking = true;
                        try
                        {
                            // The unit goes to the device first, because every temperature read
                            // below comes back in the active unit.
                            SetTemperatureUnit();
                            _upTEC.GetTecPidParams(out _pShare, out _iShare, out _dShare, out _cycleTime);
                            OnPropertyChanged(nameof(PShare));
                            OnPropertyChanged(nameof(IShare));
                            OnPropertyChanged(nameof(DShare));
                            OnPropertyChanged(nameof(CycleTime));
                            // The cycle time is in seconds and the timer in milliseconds, so 2 s
                            // gives a 2000 ms interval. ZoomConstrain here is one cycle time,
                            // while SetPidParameters uses two.
                            _timer.Interval = _cycleTime * 1000;
                            ZoomConstrain = TimeSpan.FromMilliseconds(_cycleTime * 1000);

                            _tempWindow = _upTEC.GetTecTempProtWindow();
                            _timeDelay = _upTEC.GetTecTempPortDelay();
                            _currentLimit = _upTEC.GetCurrentLimit();
                            _voltageLimit = _upTEC.GetVoltageLimit();
                            _setTemperature = _upTEC.GetTecTemperature();
                            SetTemperatureInCelsius = _setTemperature;
                            if (temperatureUnitService.CurrentUnit == DegreeUnit.Fahrenheit)
                            {
                                SetTemperatureInCelsius = TemperatureUnitService.GetCelsiusFromFahrenheit(_setTemperature);
                            }
                            else if (temperatureUnitService.CurrentUnit == DegreeUnit.Kelvin)
                            {
                                SetTemperatureInCelsius = TemperatureUnitService.GetCelsiusFromKelvin(_setTemperature);
                            }

                            OnPropertyChanged(nameof(TempWindow));
                            OnPropertyChanged(nameof(TimeDelay));
                            OnPropertyChanged(nameof(CurrentLimit));
                            OnPropertyChanged(nameof(VoltageLimit));
                            OnPropertyChanged(nameof(SetTemperature));
                            OnPropertyChanged(nameof(SetTemperatureInCelsius));

                            _upTEC.GetCriticalGainAndDuration(out _gain, out _periodDuration);
                            OnPropertyChanged(nameof(Gain));
                            OnPropertyChanged(nameof(PeriodDuration));

                            _polarity = _upTEC.GetPolarity() ? Polarity.Positive : Polarity.Negative;
                            OnPropertyChanged(nameof(Polarity));

                            // Commands and the configuration subscription are created here, each
                            // time this status arrives.
                            ClearCommand = new DelegateCommand(ClearCommandExecute);
                            SaveCommand = new DelegateCommand(SaveCommandExecute);
                            SwitchToggleCommand = new DelegateCommand(SwitchToggleCommandExecute);
                            SaveToDeviceCommand = new DelegateCommand(SaveToDeviceCommandExecute);

                            _upTEC.ConfigurationLoadedEvent += UpTEC_ConfigurationLoadedEvent;

                            DeviceOpened = true;

                            // Chart settings are kept per device serial number, so the scrolling
                            // window width is restored for this specific unit.
                            var guiConfig = guiManager[_upTEC.SerialNumber];
                            _duration = guiConfig.MainChartDisplayDuration;

                            // Starts the timer and takes a first sample at once; it runs only when
                            // every read above succeeded.
                            QueryData();
                        }
                        catch (Exception)
                        {
                            // On failure sampling is not started, and clearing _isDeviceWorking
                            // afterwards hides messages from later failures until a status event
                            // sets it again.
                            ShowMessage(_localizationService.GetLocalizationString(UpTecLocalizationKey.InitDataAfterOpenFailed));
                            _isDeviceWorking = false;
                        }
                        break;
                    }
                // Both statuses resume sampling without re-reading settings; QueryData keeps any
                // existing start time, so the chart continues rather than restarting.
                case DeviceStatusChangedEventArgs.Status.OpenDeviceComplete:
                case DeviceStatusChangedEventArgs.Status.SetTemperatureComplete:
                    {
                        _isDeviceWorking = true;

                        QueryData();
                        break;
                    }
                // A device error stops sampling silently, because _isDeviceWorking is cleared
                // before StopTask could raise any message.
                case DeviceStatusChangedEventArgs.Status.Error:
                    {
                        _isDeviceWorking = false;
                        StopTask();
                        break;
                    }
                case DeviceStatusChangedEventArgs.Status.CloseDeviceComplete:
                    {
                        _isDeviceWorking = false;
                        StopTask();

                        // Persists the chart settings, keyed by serial number, when the device
                        // closes.
                        guiManager.Save();
                        break;
                    }
                case DeviceStatusChangedEventArgs.Status.CloseComplete:
                    {
                        _isDeviceWorking = false;
                        // Removes every subscription this instance made, so that after the final
                        // close it no longer reacts to device, unit, exit or language events.
                        _upTEC.ConfigurationLoadedEvent -= UpTEC_ConfigurationLoadedEvent;
                        temperatureUnitService.TemperatureUnitChangedEvent -= TemperatureUnitService_TemperatureUnitChangedEvent;
                        _upTEC.PlatformSequenceEvent -= _upTEC_PlatformSequenceEvent;
                        Application.Current.Exit -= Current_Exit;

                        LocalizationServiceTemplate<UpTecLocalizationKey>.LanguageChangedEvent -= UpTecLocalizationService_LanguageChangedEvent;

                        StopTask();
                        break;
                    }
            }
        }

        /// <summary>
        /// Sets temperature unit for TEC
        /// </summary>
        private void SetTemperatureUnit()
        {
            // Maps the application's unit to the device interop enum; a unit outside these three
            // cases sends nothing.
            switch (temperatureUnitService.CurrentUnit)
            {
                case DegreeUnit.Celsius:
                    _upTEC.SetTemperatureUnit(TLUP_TEMP_UNIT.Celsius);
                    break;

                case DegreeUnit.Fahrenheit:
                    _upTEC.SetTemperatureUnit(TLUP_TEMP_UNIT.Fahrenheit);
                    break;

                case DegreeUnit.Kelvin:
                    _upTEC.SetTemperatureUnit(TLUP_TEMP_UNIT.Kelvin);
                    break;
            }
        }

        /// <summary>
        /// Loading the configuration
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpTEC_ConfigurationLoadedEvent(object sender, EventArgs e)
        {
            // Re-reads the device state after a configuration is loaded, in the same order as
            // OpenNetworkComplete, except for gain and period duration. The block runs in one
            // ExecuteCommand, so a failure part way leaves the remaining fields stale and stops
            // sampling.
            ExecuteCommand(() =>
            {
                _upTEC.GetTecPidParams(out _pShare, out _iShare, out _dShare, out _cycleTime);
                OnPropertyChanged(nameof(PShare));
                OnPropertyChanged(nameof(IShare));
                OnPropertyChanged(nameof(DShare));
                OnPropertyChanged(nameof(CycleTime));
                // The timer interval follows the loaded cycle time in milliseconds, for example 1
                // s gives 1000 ms.
                _timer.Interval = _cycleTime * 1000;
                ZoomConstrain = TimeSpan.FromMilliseconds(_cycleTime * 1000);

                _tempWindow = _upTEC.GetTecTempProtWindow();
                _timeDelay = _upTEC.GetTecTempPortDelay();
                _currentLimit = _upTEC.GetCurrentLimit();
                _voltageLimit = _upTEC.GetVoltageLimit();
                _setTemperature = _upTEC.GetTecTemperature();
                SetTemperatureInCelsius = _setTemperature;
                if (temperatureUnitService.CurrentUnit == DegreeUnit.Fahrenheit)
                {
                    SetTemperatureInCelsius = TemperatureUnitService.GetCelsiusFromFahrenheit(_setTemperature);
                }
                else if (temperatureUnitService.CurrentUnit == DegreeUnit.Kelvin)
                {
                    SetTemperatureInCelsius = TemperatureUnitService.GetCelsiusFromKelvin(_setTemperature);
                }

                OnPropertyChanged(nameof(TempWindow));
                OnPropertyChanged(nameof(TimeDelay));
                OnPropertyChanged(nameof(CurrentLimit));
                OnPropertyChanged(nameof(VoltageLimit));
                OnPropertyChanged(nameof(SetTemperature));
                OnPropertyChanged(nameof(SetTemperatureInCelsius));

                _polarity = _upTEC.GetPolarity() ? Polarity.Positive : Polarity.Negative;
                OnPropertyChanged(nameof(Polarity));
            }, _localizationService.GetLocalizationString(UpTecLocalizationKey.LoadConfigFailed));
        }

        /// <summary>
        /// Central error path for device calls: runs the action, and on any exception stops
        /// sampling, shows the message synchronously and logs it. The exception is not rethrown, so
        /// callers continue with the next step.
        /// </summary>
        private void ExecuteCommand(Action action, string error)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                StopTask();
                ShowMessage(error);
                LogError(ex, error);
            }
        }

        /// <summary>
        /// Same as ExecuteCommand but uses ShowOneMessage, so a failing timer tick does not block
        /// its thread on a dialog.
        /// </summary>
        private void ExecuteCommandOneMessageBox(Action action, string error)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                StopTask();
                ShowOneMessage(error);
                LogError(ex, error);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each interval, and is called once directly by QueryData.
        /// One tick reads temperature, current and voltage, converts the temperature to Celsius and
        /// stores three samples with one timestamp, so the three DataCollection lists always grow
        /// together and share indices.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // 如果时间为空，将调用时间赋值于时间
            if (_startTime == null)
            {
                // If _startTime is still null here, it takes the previous tick's time, before
                // _currentTime is refreshed below.
                _startTime = _currentTime;
            }

            ExecuteCommandOneMessageBox(() =>
            {
                _currentTime = DateTime.Now;

                // Rounded to two decimals in the device unit and then converted, so a Fahrenheit
                // reading of 77.004 becomes 77 and then 25 °C; MeasuredTemperature therefore
                // always holds Celsius.
                _measuredTemperature = Math.Round(_upTEC.GetMeasurementTemperature(), 2);
                if (temperatureUnitService.CurrentUnit == DegreeUnit.Fahrenheit)
                {
                    _measuredTemperature = TemperatureUnitService.GetCelsiusFromFahrenheit(_measuredTemperature);
                }
                else if (temperatureUnitService.CurrentUnit == DegreeUnit.Kelvin)
                {
                    _measuredTemperature = TemperatureUnitService.GetCelsiusFromKelvin(_measuredTemperature);
                }
                OnPropertyChanged(nameof(MeasuredTemperature));

                var cur = _upTEC.GetMeasurementCurrent();
                Current = cur;

                // A positive current is shown as cooling and zero or negative as heating, so 0.3 A
                // sets IsHeating to false.
                if (Current > 0)
                {
                    IsHeating = false;
                }
                else
                {
                    IsHeating = true;
                }

                Voltage = _upTEC.GetMeasurementVoltage();
                // Power is the product of the two readings, for example 0.05 A at 4.95 V gives
                // 0.2475 W.
                Power = cur * Voltage;

                // 添加数据到_upTEC的时间序列里面
                _upTEC.DataCollection[0].Item2.Add(new Tuple<DateTime, double>(_currentTime, MeasuredTemperature - SetTemperatureInCelsius));
                // DataCollection index 0 holds deviation, index 1 temperature and index 2 current,
                // all in Celsius or amperes. GroupTask_Task and StopTask rely on this order, and
                // the Add(0) below queues a run of GroupTask_Task.
                _upTEC.DataCollection[1].Item2.Add(new Tuple<DateTime, double>(_currentTime, MeasuredTemperature));
                _upTEC.DataCollection[2].Item2.Add(new Tuple<DateTime, double>(_currentTime, Current));

                //为图表添加数据
                _groupTask.Add(0);
            }, _localizationService.GetLocalizationString(UpTecLocalizationKey.QueryDataFailed));
        }

        /// <summary>
        /// Copies every sample from _indexOfDataInChart up to the count read at the start into the
        /// chart series, then moves the visible window to follow the newest point. The event
        /// arguments are not used, so one run catches up however many ticks queued it.
        /// </summary>
        private void GroupTask_Task(object sender, TaskEventArgs e)
        {
            try
            {
                // Unset while appending and set on both exit paths; StopTask waits on it so that
                // appending can finish before gap markers are added.
                _stopEvent.Reset();

                //index是图表已经添加数据位置的index，count是存储了数据的count
                int count = _upTEC.DataCollection[0].Item2.Count;
                // The count is taken from list 0 once, so samples added by a concurrent tick wait
                // for the next run; lists 1 and 2 have the same length because each tick adds to
                // all three.
                for (int i = _indexOfDataInChart; i < count; i++)
                {
                    DateTime time = _upTEC.DataCollection[1].Item2[i].Item1;
                    double temperature = _upTEC.DataCollection[1].Item2[i].Item2;
                    double deviation = _upTEC.DataCollection[0].Item2[i].Item2;

                    //Append分派数据到dataseries
                    _temperatureDataSeries.Append(time, temperature);
                    // Each point is converted into Fahrenheit and Kelvin when appended, so the
                    // three unit series stay index-aligned and a unit switch needs no
                    // recomputation.
                    _temperatureDataSeriesF.Append(time, TemperatureUnitService.GetFahrenheitFromCelsius(temperature));
                    _temperatureDataSeriesK.Append(time, TemperatureUnitService.GetKelvinFromCelsius(temperature));

                    _temperatureDeviationDataSeries.Append(time, deviation);
                    _temperatureDeviationDataSeriesF.Append(time, TemperatureUnitService.GetFahrenheitFromCelsius(deviation));
                    _temperatureDeviationDataSeriesK.Append(time, TemperatureUnitService.GetKelvinFromCelsius(deviation));

                    _currentDataSeries.Append(time, _upTEC.DataCollection[2].Item2[i].Item2);

                    // Holds the time of the newest plotted point; the VisibleRange setter clamps
                    // its maximum to it.
                    _rangeMax = time;
                }

                //index值对应的是添加过的数据个数
                _indexOfDataInChart = count;

                //VisibleRange属性的setter用来滚动可视区域
                if (_rangeMax == _startTime.Value)
                {
                    // With a single plotted point the window spans the zoom constraint from the
                    // start time, because a zero-width range would otherwise result.
                    _visibleRange = new DateRange(_startTime.Value, _startTime.Value + _zoomConstrain);
                }
                else
                {
                    // Shows the last _duration of data once more than that has elapsed, otherwise
                    // everything since the start. Example: start 10:00:00, newest point 10:00:25,
                    // duration 10 s gives 10:00:15 to 10:00:25; at 10:00:06 it gives 10:00:00 to
                    // 10:00:06.
                    _visibleRange = new DateRange(_rangeMax - _startTime.Value > _duration ? _rangeMax - _duration : _startTime.Value, _rangeMax);
                }
                // The field is assigned directly, so the setter's clamping and pause logic is
                // skipped for automatic scrolling and runs only for user changes.
                OnPropertyChanged(nameof(VisibleRange));

                _stopEvent.Set();
            }
            catch (Exception ex)
            {
                // The event is set before StopTask runs, because StopTask waits on this same
                // event.
                _stopEvent.Set();

                StopTask();
                ShowOneMessage(_localizationService.GetLocalizationString(UpTecLocalizationKey.AppendDataFailed));
                LogError(ex, "Append data to the chart failed");
            }
        }

        #endregion EventHandls

        #region ExecuteCommands

        /// <summary>
        /// Start the timer, gather temperature and current data and show it
        /// </summary>
        private void QueryData()
        {
            // The timer is started before the direct call below, so the first sample is not
            // delayed by a full interval.
            _timer.Start();
            _currentTime = DateTime.Now;

            //需要一个初始的起始时间点 用来同步数据，因为转化过频率的原因，c#的timer的间隔跟真实的绘图数据的间隔存在毫秒级的偏差
            if (_startTime == null)
            {
                // A null start time means the chart has no data yet, set at first start and after
                // Clear; later restarts keep it so the time axis continues.
                _startTime = _currentTime;
            }

            //主动调用一次query
            Timer_Elapsed(null, null);

            //在此之前需要开启task任务
            _groupTask.Resume();
            // Chart appending is resumed because it may have been paused by StopTask's callers,
            // view mode or the VisibleRange setter.
            DeviceOpened = true;
        }

        private System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// Queue whose Task event runs GroupTask_Task; it is paused and resumed to control
        /// appending while timer sampling continues on its own.
        /// </summary>
        private GroupTask<int> _groupTask = new GroupTask<int>(100);
        /// <summary>
        /// Time of the first sample, used as the left edge of the chart; null until sampling starts
        /// and again after Clear.
        /// </summary>
        private DateTime? _startTime;
        private DateTime _currentTime;
        /// <summary>
        /// Number of DataCollection entries already copied into the chart series; zero means the
        /// chart is empty, which the VisibleRange setter treats as a reason to ignore the view's
        /// range changes.
        /// </summary>
        private int _indexOfDataInChart;

        private AutoResetEvent _stopEvent = new AutoResetEvent(false);
        /// <summary>
        /// Stops the timer, waits up to one interval for a running GroupTask_Task to signal, then
        /// adds one NaN row 10 ms after the last sample to each list. The NaN row breaks the
        /// plotted lines, so a later restart does not draw a line across the gap. If nothing is
        /// appending, the wait runs for the full interval.
        /// </summary>
        private void StopTask()
        {
            // Stop query data since request no longer valid
            _timer.Stop();
            _stopEvent.WaitOne((int)_timer.Interval, false);

            //添加时间序列的nan值 用来图表的连续性绘制显示
            _upTEC.DataCollection[0].Item2.Add(new Tuple<DateTime, double>(_currentTime.AddMilliseconds(10), double.NaN));
            _upTEC.DataCollection[1].Item2.Add(new Tuple<DateTime, double>(_currentTime.AddMilliseconds(10), double.NaN));
            _upTEC.DataCollection[2].Item2.Add(new Tuple<DateTime, double>(_currentTime.AddMilliseconds(10), double.NaN));

            // Sampling is marked off last, after the markers are queued; the next GroupTask run
            // appends the markers to the chart.
            DeviceOpened = false;
        }

        /// <summary>
        /// Clears both the stored samples and every chart series, and resets the start time and
        /// index so the next sample starts a fresh time axis; sampling is restarted only if it was
        /// running.
        /// </summary>
        private void ClearCommandExecute()
        {
            // Stop update timer
            var needRestart = false;
            if (_timer.Enabled)
            {
                StopTask();
                needRestart = true;
            }

            // Stopping first matters: the timer and GroupTask_Task index into these lists, and
            // clearing them while a tick appends would break the shared indices.
            _upTEC.DataCollection[0].Item2.Clear();
            _upTEC.DataCollection[1].Item2.Clear();
            _upTEC.DataCollection[2].Item2.Clear();

            _startTime = null;
            _indexOfDataInChart = 0;

            // All seven series are cleared, including both hidden unit variants, so they stay
            // aligned with each other and with the empty DataCollection.
            _currentDataSeries.Clear();
            _temperatureDataSeries.Clear();
            _temperatureDeviationDataSeries.Clear();

            _temperatureDataSeriesF.Clear();
            _temperatureDeviationDataSeriesF.Clear();
            _temperatureDataSeriesK.Clear();
            _temperatureDeviationDataSeriesK.Clear();

            if (needRestart)
            {
                QueryData();
            }
        }

        /// <summary>
        /// Exports the chart data as CSV in the current display unit, one row per point, with the
        /// time taken from the current series and values from the series bound for that unit. Rows
        /// where all three values are NaN, which are StopTask's gap markers, are skipped, and a
        /// single NaN value is written as an empty field.
        /// </summary>
        private void SaveCommandExecute()
        {
            var saveFileDialog = new SaveFileDialog { Filter = "csv files|*.csv" };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    using (var fs = System.IO.File.Open(saveFileDialog.FileName, FileMode.Create))
                    {
                        using (var sw = new StreamWriter(fs, Encoding.UTF8))
                        {
                            sw.Write(_localizationService.GetLocalizationString(UpTecLocalizationKey.Time) + ",");
                            sw.Write(_localizationService.GetLocalizationString(UpTecLocalizationKey.Temperature) + "[" + temperatureUnitService.CurrentUnit.GetSymbol() + "],");
                            sw.Write(_localizationService.GetLocalizationString(UpTecLocalizationKey.TemperatureDeviation) + "[" + temperatureUnitService.CurrentUnit.GetSymbol() + "],");
                            sw.Write(_localizationService.GetLocalizationString(UpTecLocalizationKey.Current) + "[A]");
                            sw.WriteLine();
                            // The three series share one index because GroupTask_Task appends to
                            // all of them in each pass, so one count serves for all.
                            int maxCount = CurrentDataSeries.Count;
                            for (int i = 0; i < maxCount; i++)
                            {
                                StringBuilder sb = new StringBuilder();
                                sb.Append($"{CurrentDataSeries.XValues[i]},");
                                double temperature = TemperatureDataSeries.YValues[i];
                                double tempDeviati = TemperatureDeviationDataSeries.YValues[i];
                                double curr = CurrentDataSeries.YValues[i];
                                if (!(double.IsNaN(temperature) && double.IsNaN(tempDeviati) && double.IsNaN(curr)))
                                {
                                    if (double.IsNaN(temperature))
                                    {
                                        sb.Append(",");
                                    }
                                    else
                                    {
                                        sb.Append($"{temperature},");
                                    }
                                    if (double.IsNaN(tempDeviati))
                                    {
                                        sb.Append(",");
                                    }
                                    else
                                    {
                                        sb.Append($"{tempDeviati},");
                                    }
                                    if (double.IsNaN(curr))
                                    {
                                        sb.Append(",");
                                    }
                                    else
                                    {
                                        sb.Append($"{curr},");
                                    }

                                    sw.WriteLine(sb.ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Write errors are only logged; no message is shown, and the part already
                    // written stays in the file.
                    LogError(ex, "Save file failed");
                }
            }
        }

        /// <summary>
        /// When DeviceOpened is true, sampling is (re)started through QueryData; otherwise it is
        /// stopped through StopTask.
        /// </summary>
        private void SwitchToggleCommandExecute()
        {
            if (DeviceOpened)
            {
                QueryData();
            }
            else
            {
                StopTask();
            }
        }

        /// <summary>
        /// Asks the device to store its current settings in non-volatile memory; a failure stops
        /// sampling and shows a message like any other device command.
        /// </summary>
        private void SaveToDeviceCommandExecute()
        {
            ExecuteCommand(() =>
            {
                _upTEC.SaveToNVMEM();
            }, _localizationService.GetLocalizationString(UpTecLocalizationKey.SaveToDeviceFailed));
        }

        #endregion ExecuteCommands

        private void LogError(Exception e, string message)
        {
            logger.Error(e, message);
        }

        /// <summary>
        /// Skips the message once the device has stopped working. Otherwise the box is posted to
        /// the captured dispatcher without blocking the calling timer thread, and the flag is
        /// cleared after the awaited BeginInvoke returns.
        /// </summary>
        private async void ShowOneMessage(string message)
        {
            if (!_isDeviceWorking)
            {
                return;
            }

            if (!_messageShowed)
            {
                _messageShowed = true;
                await _dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(message, _localizationService.GetLocalizationString(UpTecLocalizationKey.Error));
                }));
            }
            _messageShowed = false;
        }

        /// <summary>
        /// Uses a synchronous Invoke, so the calling thread waits for the message box delegate to
        /// finish on the UI thread; nothing is shown once _isDeviceWorking is false.
        /// </summary>
        private void ShowMessage(string message)
        {
            if (!_isDeviceWorking)
            {
                return;
            }

            _dispatcher.Invoke(() => MessageBox.Show(message, _localizationService.GetLocalizationString(UpTecLocalizationKey.Error)));
        }

        #endregion Methods
    }
}
