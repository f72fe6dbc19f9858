/*
 * Runs the live and logged temperature view for one device. It polls the device on a timer,
 * records each reading per channel and draws it on a chart. Each channel has three chart series
 * (Celsius, Fahrenheit and Kelvin), and the chart shows the one that matches the current unit.
 * Timer_Elapsed reads either live temperatures or the new columns of the dataset being logged,
 * appends them in Celsius to the model's DataCollection and queues a _groupTask job.
 * GroupTask_Task then copies the entries it has not yet drawn into the series and moves the
 * visible range. Device status events start, stop, rebuild and tear down this pipeline, and a
 * background monitor keeps the logging state and dataset list in step with the device. A stored
 * dataset can also be loaded onto the chart, which stops live polling and replaces the series;
 * _updateChartSemaphore keeps the writers to the series from overlapping.
 */
using CommonServiceLocator;
using Microsoft.Win32;
using NLog;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using melleVex.UpTemp.Localization;
using melleVex.UpTemp.Model;
using melleVex.UpTemp.ViewModels.Events;
using melleVex.UpTemp.Views;
using MelleVex.Share;
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.RenderableSeries;
using MelleVex.Share.Common;
using MelleVex.Share.Common.Helper;
using MelleVex.Share.Controls;
using MelleVex.Share.Events;
using static MelleVex.Share.Events.DeviceStatusChangedEventArgs;
using MelleVex.Share.Services;
using MessageBox = MelleVex.Share.Controls.MessageBox;

namespace melleVex.UpTemp.ViewModels
{
    public class MainContentViewModel : ValidationBindableBase
    {
        /// <summary>
        /// Shared localization service; every message box, the Y axis title and the live chart
        /// title are looked up through it.
        /// </summary>
        private readonly UpTempLocalizationService localizationService =
            UpTempLocalizationService.GetInstance();

        /// <summary>
        /// Chart title key used while live data is shown. The language handler re-reads it only
        /// when no stored dataset is on the chart.
        /// </summary>
        private UpTempLocalizationKey ChartTitleWhenLiving = UpTempLocalizationKey.LiveData;

        private readonly IEventAggregator _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();

        /// <summary>
        /// Backs DeviceOpened. SwitchToggleCommandExecute reads it to decide between starting and
        /// stopping the poll.
        /// </summary>
        private bool _deviceOpened;
        /// <summary>
        /// Smallest visible time span. InitSeries sets it to one timer period, and GroupTask_Task
        /// never lets _mainChartDuration fall below it.
        /// </summary>
        private TimeSpan _zoomConstrain;
        /// <summary>
        /// Set in view mode so that VisibleRange changes no longer pause or resume the chart job.
        /// </summary>
        private bool _manualStop;
        /// <summary>
        /// One line colour per channel index, eight entries to match channelCount; a channel keeps
        /// its colour whichever other channels are available.
        /// </summary>
        private readonly Color[] _colors;
        private UpTempModel _model;
        /// <summary>
        /// Queue of chart jobs. Timer_Elapsed adds a job after each recorded sample, and
        /// GroupTask_Task handles it.
        /// </summary>
        private GroupTask<int> _groupTask;
        /// <summary>
        /// Fixed number of device channels. Every per-channel array and loop in this class is sized
        /// by it.
        /// </summary>
        private const int channelCount = 8;
        /// <summary>
        /// Per-channel offsets indexed by channel number, with channelCount entries. Set from
        /// OnOffsetsChangedEvent or re-read from the model after a unit change.
        /// </summary>
        private double[] _offsets;
        private bool _isOffsetsWarnIconShowed = false;
        private object _offsetsWarnIconToolTip;
        /// <summary>
        /// Open dialogs and windows are registered here under the device serial number while they
        /// are shown.
        /// </summary>
        private readonly IOpenedWindowManagementService _owmService = ServiceLocator.Current.GetInstance<IOpenedWindowManagementService>();

        /// <summary>
        /// One reading card per available channel. SensorValues holds them in channel order with
        /// unavailable channels left out, so a card's index is the number of available channels
        /// before it, not the channel number.
        /// </summary>
        public class SensorValue : BindableBase
        {
            private DegreeUnit _unit;

            private double _value;

            public string Name { get; set; }

            public double Value
            {
                get { return _value; }
                set { SetProperty(ref _value, value); }
            }

            public DegreeUnit Unit
            {
                get { return _unit; }
                set { SetProperty(ref _unit, value); }
            }
        }

        /// <summary>
        /// Celsius series, one for every channel including unavailable ones, so index i is always
        /// channel i. _dataSeriesF and _dataSeriesK run parallel to it, and all three are filled
        /// together.
        /// </summary>
        private List<IDataSeries<DateTime, double>> _dataSeries
        {
            get;
            set;
        } = new List<IDataSeries<DateTime, double>>();

        /// <summary>
        /// Fahrenheit series, filled alongside the Celsius ones so that a unit change only has to
        /// rebind RenderableSeries.
        /// </summary>
        private List<IDataSeries<DateTime, double>> _dataSeriesF
        {
            get;
            set;
        } = new List<IDataSeries<DateTime, double>>();

        /// <summary>
        /// Kelvin series, filled alongside the Celsius ones for the same reason.
        /// </summary>
        private List<IDataSeries<DateTime, double>> _dataSeriesK
        {
            get;
            set;
        } = new List<IDataSeries<DateTime, double>>();

        /// <summary>
        /// Drawn lines, one per available channel in channel order. Each is bound to that channel's
        /// series in the current unit.
        /// </summary>
        public ObservableCollection<IRenderableSeries> RenderableSeries { get; set; } = new ObservableCollection<IRenderableSeries>();

        /// <summary>
        /// Range the chart shows. GroupTask_Task writes this field directly, while the VisibleRange
        /// setter clamps values that come from the view.
        /// </summary>
        private DateRange _visibleRange = new DateRange(DateTime.Now, DateTime.Now.AddSeconds(1));
        /// <summary>
        /// Span of drawn data: Min is the first sample time and Max the newest one. The
        /// VisibleRange setter clamps to it.
        /// </summary>
        private DateRange _visibleRangeLimit = new DateRange(DateTime.Now, DateTime.Now.AddSeconds(1));
        private TimeSpan _measurementDuration = new TimeSpan(0, 0, 1);
        /// <summary>
        /// Width of the trailing window in live mode, 10 s by default. It is restored from the
        /// saved GUI configuration on Loaded.
        /// </summary>
        private TimeSpan _mainChartDuration = new TimeSpan(0, 0, 10);
        /// <summary>
        /// Receives every drawn point through CheckAndLog and is cleared together with the chart.
        /// </summary>
        private LogService _logService = new LogService();

        private readonly TemperatureUnitService temperatureUnitService = TemperatureUnitService.GetInstance();
        /// <summary>
        /// Availability per channel index. InitSeries fills it from the device, and
        /// LoadToChartCommandExecute fills it from the loaded dataset.
        /// </summary>
        private bool[] _channelAvailable = new bool[channelCount];
        /// <summary>
        /// Reset at the start of each tick and set in its finally block. StopTask waits on it so it
        /// does not return while a tick is still running.
        /// </summary>
        private AutoResetEvent _stopEvent = new AutoResetEvent(false);
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so Timer_Elapsed never
        /// runs on the UI thread. InitSeries sets its interval.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// Allows one holder at a time: the chart job, the visibility handler or a dataset load.
        /// </summary>
        private readonly SemaphoreSlim _updateChartSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cleared while the device is abnormal, unloading or unplugged. ShowMessage and
        /// ShowOneMessage then suppress their dialogs.
        /// </summary>
        private bool _isDeviceWorking = true;
        /// <summary>
        /// Dispatcher of the thread that built this view model. Message boxes raised from timer or
        /// task threads are marshalled to it.
        /// </summary>
        private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Starts with channelCount null entries. InitSeries clears it before adding one card per
        /// available channel.
        /// </summary>
        public ObservableCollection<SensorValue> SensorValues { get; private set; } = new ObservableCollection<SensorValue>(new SensorValue[channelCount]);

        #region chart table switch

        private bool _isChartDisplayMode = true;
        #endregion

        #region logging data

        /// <summary>
        /// -1 means the interval has not been read from the device yet. CurrentLoggingIntervalUnit
        /// and UpdateLoggingIntervalRange skip conversion and clamping while it is negative.
        /// </summary>
        private int _loggingInterval = -1;
        public ObservableCollection<DataSet> DataSets { get; set; } = new ObservableCollection<DataSet>();
        /// <summary>
        /// -1 means no dataset is selected, which disables LoadToChartCommand. The id is zero-based
        /// and is passed to the model plus one.
        /// </summary>
        private int _selectedDataSetId = -1;
        #endregion

        #region helper api
        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Per-device GUI settings, keyed by serial number. The Unloading case saves them and the
        /// Loaded case reads them back.
        /// </summary>
        static GUIConfigurationManager guiManager = GUIConfigurationManager.GetInstance();

        /// <summary>
        /// Creates the commands first. The IsLoadingData and SelectedDataSetId setters raise
        /// CanExecuteChanged on them, and IsLoadingData does so without null checks, so the
        /// commands must exist before either setter runs.
        /// </summary>
        public MainContentViewModel(UpTempModel model)
        {
            ClearCommand = new DelegateCommand(ClearCommandExecute);
            SaveCommand = new DelegateCommand(SaveCommandExecute);
            ConfigureCommand = new DelegateCommand(ConfigCommandExecute, ConfigCommandCanExecute);
            SwitchToggleCommand = new DelegateCommand(SwitchToggleCommandExecute, SwitchToggleCommandCanExecute);

            InitLoggingCommands();

            #region table mode init
            InitTabelModeCommande();
            #endregion

            _model = model;

            _colors = new[]
            {
                Color.FromRgb(171,81,211),
                Color.FromRgb(183,65,63),
                Color.FromRgb(42,224,244),
                Color.FromRgb(188,244,35),
                Color.FromRgb(29,228,13),
                Color.FromRgb(147,121,78),
                Color.FromRgb(137,38,132),
                Color.FromRgb(55,124,121)
            };

            // The Unloading status case removes these five subscriptions: the language, unit, both
            // model events and application exit.
            UpTempLocalizationService.LanguageChangedEvent += UpTempLocalizationService_LanguageChangedEvent;
            temperatureUnitService.TemperatureUnitChangedEvent += TemperatureUnitService_TemperatureUnitChangedEvent;

            _model.PlatformSequenceEvent += Model_PlatformSequenceEvent;
            _model.ConfigurationLoadedEvent += Model_ConfigurationLoadedEvent;

            // Closes the device connection when the application shuts down.
            Application.Current.Exit += Current_Exit;

            _timer.Elapsed += Timer_Elapsed;

            _groupTask = new GroupTask<int>(100);
            _groupTask.Task += GroupTask_Task;

            // Offset changes are published application-wide. The handler filters them by this
            // device's serial number.
            _eventAggregator.GetEvent<OffsetsChangedEvent>().Subscribe(OnOffsetsChangedEvent);
        }

        /// <summary>
        /// Ignores events for other devices. It stores the offset array, which must hold
        /// channelCount entries indexed by channel, and then refreshes both the warning icon state
        /// and its tooltip.
        /// </summary>
        private void OnOffsetsChangedEvent(OffsetsChangedEventArgs args)
        {
            if (args.SerialNumber == _model.SerialNumber)
            {
                _offsets = args.Values;
                UpdateIsOffsetWarnIconToolTip();
                UpdateOffsetsWarnIconToolTip();
            }
        }

        /// <summary>
        /// Shows the icon if any available channel has a non-zero offset. Example: channels 0 and 2
        /// are available and the offsets are {0, 0.5, 0.2, 0…}. Channel 1 is skipped as unavailable
        /// and channel 2's 0.2 sets the flag; with 0 on both available channels the icon stays
        /// hidden.
        /// </summary>
        private void UpdateIsOffsetWarnIconToolTip()
        {
            bool iswarnIconShowed = false;
            for (int i = 0; i < channelCount; i++)
            {
                if (_channelAvailable[i] == false)
                {
                    continue;
                }

                if (_offsets[i] != 0)
                {
                    iswarnIconShowed = true;
                    break;
                }
            }

            IsOffsetsWarnIconShowed = iswarnIconShowed;
        }

        /// <summary>
        /// Builds a new tooltip grid each call. Row 0 holds a header spanning both columns,
        /// followed by one row per available channel with its series name and its offset to three
        /// decimals plus the current unit symbol.
        /// </summary>
        private void UpdateOffsetsWarnIconToolTip()
        {
            Grid grid = new Grid() { Margin = new Thickness(4) };
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = System.Windows.GridLength.Auto });

            TextBlock channelTip = new TextBlock() { Text = "Channel offsets:" };
            channelTip.SetValue(Grid.ColumnSpanProperty, 2);
            grid.Children.Add(channelTip);

            // Starts at 1 because row 0 holds the header, so the first available channel goes on
            // row 1 whatever its channel number.
            int count = 1;
            string unitStr = temperatureUnitService.CurrentUnit.GetSymbol();
            for (int i = 0; i < channelCount; i++)
            {
                if (_channelAvailable[i] == false)
                {
                    continue;
                }

                grid.RowDefinitions.Add(new RowDefinition());
                TextBlock name = new TextBlock()
                { Text = _dataSeries[i].SeriesName + ": ", Margin = new Thickness(0, 2, 8, 2) };
                name.SetValue(Grid.RowProperty, count);
                TextBlock value = new TextBlock()
                { Text = _offsets[i].ToString("F3") + " " + unitStr, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                value.SetValue(Grid.RowProperty, count);
                value.SetValue(Grid.ColumnProperty, 1);
                grid.Children.Add(name);
                grid.Children.Add(value);
                count++;

            }

            OffsetsWarnIconToolTip = grid;
        }

        public bool IsOffsetsWarnIconShowed
        {
            get { return _isOffsetsWarnIconShowed; }
            set { SetProperty(ref _isOffsetsWarnIconShowed, value); }
        }

        public object OffsetsWarnIconToolTip
        {
            get { return _offsetsWarnIconToolTip; }
            set { SetProperty(ref _offsetsWarnIconToolTip, value); }
        }

        /// <summary>
        /// The Y axis title always changes language. The chart title is reset only in live mode,
        /// because a loaded dataset's title is its name and start time.
        /// </summary>
        private void UpTempLocalizationService_LanguageChangedEvent(object sender, MelleVex.Share.Localization.LanguageChangedEventArgs e)
        {
            OnPropertyChanged(nameof(YAxisTitle));

            if (!_isDataLoadedFromDevice)
            {
                ChartContentDiscription = localizationService.GetLocalizationString(ChartTitleWhenLiving);
                OnPropertyChanged(nameof(ChartContentDiscription));
            }
        }

        /// <summary>
        /// Points each available channel's card at the new unit. While polling is stopped, the
        /// card's last value is converted from the old unit to the new one; while the timer runs,
        /// the next tick overwrites it with a fresh reading. Each drawn line is then rebound to the
        /// already-filled series in the new unit, so no chart data is recalculated.
        /// </summary>
        private void TemperatureUnitService_TemperatureUnitChangedEvent(
            object sender, TemperatureUnitChangedEventArgs e)
        {
            int index = 0;
            for (int i = 0; i < channelCount; i++)
            {
                if (_channelAvailable[i])
                {
                    // index counts only available channels, so it addresses both SensorValues and
                    // RenderableSeries, which leave unavailable channels out.
                    SensorValue value = SensorValues[index];
                    value.Unit = temperatureUnitService.CurrentUnit;
                    if (_timer.Enabled == false)
                    {
                        value.Value = TemperatureUnitService.ConverterTemperatureValue(value.Value,
                            e.OldUnit, e.NewUnit);
                    }

                    switch (temperatureUnitService.CurrentUnit)
                    {
                        case DegreeUnit.Celsius:
                            RenderableSeries[index++].DataSeries = _dataSeries[i];
                            break;
                        case DegreeUnit.Fahrenheit:
                            RenderableSeries[index++].DataSeries = _dataSeriesF[i];
                            break;
                        case DegreeUnit.Kelvin:
                            RenderableSeries[index++].DataSeries = _dataSeriesK[i];
                            break;
                    }
                }
            }

            OnPropertyChanged(nameof(YAxisTitle));

            // Switches the device to the new unit. If this fails, polling is stopped and an error
            // is shown rather than recording readings in a unit that does not match the display.
            try
            {
                SetTemperatureUnit();
            }
            catch (Exception exception)
            {
                StopTask();
                ShowMessage(localizationService.GetLocalizationString(UpTempLocalizationKey.SetTemperatureUnitFailed));

                LogError(exception, "Set temperature unit failed");
            }

            //更新offsetIconToolTip
            _offsets = _model.GetOffsets();
            UpdateOffsetsWarnIconToolTip();
        }

        /// <summary>
        /// Maps the display unit to the device's unit. From then on readings arrive in that unit,
        /// which is why Timer_Elapsed converts them back to Celsius before storing them; any other
        /// value leaves the device unchanged.
        /// </summary>
        private void SetTemperatureUnit()
        {
            switch (temperatureUnitService.CurrentUnit)
            {
                case DegreeUnit.Celsius:
                    _model.SetTemperatureUnit(Thorlabs.TLUP_32.Interop.TLUP_TEMP_UNIT.TLUP_TU_CELSIUS);
                    break;
                case DegreeUnit.Fahrenheit:
                    _model.SetTemperatureUnit(Thorlabs.TLUP_32.Interop.TLUP_TEMP_UNIT.TLUP_TU_FAHRENHEIT);
                    break;
                case DegreeUnit.Kelvin:
                    _model.SetTemperatureUnit(Thorlabs.TLUP_32.Interop.TLUP_TEMP_UNIT.TLUP_TU_KELVIN);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs a device call. On an exception it stops polling, shows the given text and logs it,
        /// then returns false; it returns true on success.
        /// </summary>
        private bool ExecuteCommand(Action action, string error)
        {
            try
            {
                action.Invoke();
                return true;
            }
            catch (Exception exception)
            {
                StopTask();
                ShowMessage(error);
                LogError(exception, error);
                return false;
            }
        }

        /// <summary>
        /// Stops polling if it was running, so that ClearCommandExecute sees the timer stopped and
        /// does not restart it too early. It then rebuilds every series for the newly loaded
        /// channel set and restarts polling only if it had been running.
        /// </summary>
        private void Model_ConfigurationLoadedEvent(object sender, EventArgs args)
        {
            try
            {
                bool isDeviceOpened = false;
                if (_timer.Enabled)
                {
                    StopTask();
                    isDeviceOpened = true;
                }

                ClearCommandExecute();

                RenderableSeries.Clear();
                _dataSeries.Clear();
                _dataSeriesF.Clear();
                _dataSeriesK.Clear();
                InitSeries();

                if (isDeviceOpened)
                {
                    QueryData();
                }
            }
            catch (Exception exception)
            {
                StopTask();
                ShowMessage(localizationService.GetLocalizationString(UpTempLocalizationKey.QueryAfterLoadConfigFailed));

                LogError(exception, "Start query after load configuration failed");
            }
        }

        /// <summary>
        /// Closes the device when the application exits.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            _model.Close();
        }

        #region +++Series

        /// <summary>
        /// 初始化SciChart的绘图参数
        /// </summary>
        private void InitSeries()
        {
            // Reset here and raised once per available channel below; timerInterval and
            // Timer_Elapsed depend on it.
            _availableChannelCount = 0;

            // The model fills a 10-entry buffer, but only the first channelCount entries are read;
            // an entry of 1 marks the channel as available.
            const int MAX_CHANNEL_AVAILABLE_ENTRY = 10;
            byte[] availbles = new byte[MAX_CHANNEL_AVAILABLE_ENTRY];
            _model.GetChannelAvailable(availbles);

            for (int i = 0; i < channelCount; i++)
            {
                _channelAvailable[i] = availbles[i] == 1;
            }

            SensorValues.Clear();
            // Three series are created for every channel so that list indices match channel
            // numbers. A card and a drawn line are made only for available channels, and the card
            // shows its channel number until the first reading replaces it.
            for (int i = 0; i < channelCount; i++)
            {
                _sensorTypeStr = GetSensorTypeStr(_model.GetSensorType());
                var series = new XyDataSeries<DateTime, double>()
                { SeriesName = string.Format("{0} {1}", _sensorTypeStr, i + 1) };
                var seriesF = new XyDataSeries<DateTime, double>()
                { SeriesName = string.Format("{0} {1}", _sensorTypeStr, i + 1) };
                var seriesK = new XyDataSeries<DateTime, double>()
                { SeriesName = string.Format("{0} {1}", _sensorTypeStr, i + 1) };
                _dataSeries.Add(series);
                _dataSeriesF.Add(seriesF);
                _dataSeriesK.Add(seriesK);

                if (_channelAvailable[i])
                {
                    SensorValues.Add(new SensorValue
                    {
                        Name = string.Format("{0} {1}", _sensorTypeStr, i + 1),
                        Value = i + 1,
                        Unit = temperatureUnitService.CurrentUnit,
                    });

                    _availableChannelCount++;

                    // Blocks the calling thread for 150 ms per available channel, which adds up to
                    // 1.2 s with all eight channels.
                    Thread.Sleep(150);
                    var fastlineRederable = new FastLineRenderableSeries
                    {
                        YAxisId = "1",
                        StrokeThickness = 2,
                        SeriesColor = _colors[i],
                    };
                    // Lets the visibility handler react when the view shows or hides this line.
                    fastlineRederable.IsVisibleChanged += RenderableSeries_IsVisibleChanged;

                    // Binds the line to the series in the current unit. The other two are still
                    // filled on every update, so a unit change only needs to rebind.
                    switch (temperatureUnitService.CurrentUnit)
                    {
                        case DegreeUnit.Celsius:
                            fastlineRederable.DataSeries = series;
                            break;
                        case DegreeUnit.Fahrenheit:
                            fastlineRederable.DataSeries = seriesF;
                            break;
                        case DegreeUnit.Kelvin:
                            fastlineRederable.DataSeries = seriesK;
                            break;
                    }

                    RenderableSeries.Add(fastlineRederable);
                }
            }

            // Example: 3 available channels give 540 ms, which is both the poll period and the
            // narrowest zoom.
            _timer.Interval = timerInterval;
            ZoomConstrain = TimeSpan.FromMilliseconds(timerInterval);
        }

        /// <summary>
        /// The poll period grows with the number of available channels. With 4 channels it is 180 ×
        /// 4 = 720 ms. With no available channel it is one period of 180 ms, and Timer_Elapsed then
        /// returns straight away.
        /// </summary>
        private int timerInterval => 180 * Math.Max(_availableChannelCount, 1);
        #endregion

        /// <summary>
        /// Acts only while polling is stopped or the chart job is paused, and takes the semaphore
        /// so it cannot interleave with GroupTask_Task. For each available channel it appends a
        /// -999 point stamped with the current time to all three series and then removes it by the
        /// same timestamp.
        /// </summary>
        private void RenderableSeries_IsVisibleChanged(object sender, EventArgs e)
        {
            if (_timer.Enabled == false || _groupTask.IsStopped)
            {
                _updateChartSemaphore.Wait();

                //-999 为空数据，用以占位
                DateTime now = DateTime.Now;
                for (int i = 0; i < channelCount; i++)
                {
                    if (_channelAvailable[i])
                    {
                        _dataSeries[i].Append(now, new double[] { -999 });
                        _dataSeriesF[i].Append(now, new double[] { -999 });
                        _dataSeriesK[i].Append(now, new double[] { -999 });
                        _dataSeries[i].Remove(now);
                        _dataSeriesF[i].Remove(now);
                        _dataSeriesK[i].Remove(now);
                    }
                }

                _updateChartSemaphore.Release();
            }
        }

        /// <summary>
        /// Drives this view from the device's lifecycle. Plug in and plug out go through the
        /// start/stop toggle, Abnormal and Resolved pause and resume polling, Loaded sets
        /// everything up, and Unloading saves settings and detaches handlers.
        /// </summary>
        private void Model_PlatformSequenceEvent(object sender, DeviceStatusChangedEventArgs args)
        {
            switch (args.DeviceStatus)
            {
                // DeviceOpened is set first so that the toggle takes its start branch.
                case Status.DevicePlugIn:
                    _isDeviceWorking = true;
                    DeviceOpened = true;
                    SwitchToggleCommandExecute();
                    break;
                // Both stops run on thread-pool tasks that are not awaited, so this handler
                // returns at once. StopLoggingMonitor blocks until the monitor loop exits, and
                // StopTask blocks for up to one timer period.
                case Status.Abnormal:
                    _isDeviceWorking = false;
                    Task.Run(() => StopLoggingMonitor());
                    Task.Run(() => StopTask());
                    break;
                // Restarts polling, which takes one reading at once, and restarts the logging
                // monitor.
                case Status.Resolved:
                    _isDeviceWorking = true;
                    QueryData();
                    StartLoggingMonitor();
                    break;
                // Saves the chart duration, interval unit and display mode under the serial number
                // before stopping, so that the Loaded case can restore them next time.
                case Status.Unloading:
                    _isDeviceWorking = false;

                    GUIConfiguration config = new GUIConfiguration();
                    config.SerialNumber = _model.SerialNumber;
                    config.MainChartDisplayDuration = MainChartDuration;
                    config.CurrentUnit = CurrentLoggingIntervalUnit;
                    config.IsChartDisplayMode = IsChartDisplayMode;
                    guiManager[_model.SerialNumber] = config;
                    guiManager.Save();

                    StopTask();

                    StopLoggingMonitor();

                    temperatureUnitService.TemperatureUnitChangedEvent
                        -= TemperatureUnitService_TemperatureUnitChangedEvent;

                    _model.PlatformSequenceEvent -= Model_PlatformSequenceEvent;
                    _model.ConfigurationLoadedEvent -= Model_ConfigurationLoadedEvent;

                    Application.Current.Exit -= Current_Exit;

                    UpTempLocalizationService.LanguageChangedEvent -= UpTempLocalizationService_LanguageChangedEvent;
                    break;
                // DeviceOpened is cleared first so that the toggle takes its stop branch.
                case Status.DevicePlugOut:
                    _isDeviceWorking = false;
                    DeviceOpened = false;
                    SwitchToggleCommandExecute();
                    break;
                // The order matters. The device unit is set first so readings arrive in the
                // current unit. InitSeries fills channel availability, which the offset expansion
                // needs. The saved settings are restored, logging data is read, and only then do
                // polling and the monitor start. Any failure stops polling and shows an error.
                case Status.Loaded:
                    _isDeviceWorking = true;
                    try
                    {
                        SetTemperatureUnit();
                        InitSeries();

                        GUIConfiguration guiConfiguration = guiManager[_model.SerialNumber];
                        MainChartDuration = guiConfiguration.MainChartDisplayDuration;
                        CurrentLoggingIntervalUnit = guiConfiguration.CurrentUnit;
                        IsChartDisplayMode = guiConfiguration.IsChartDisplayMode;

                        // The model returns offsets only for available channels, in channel order.
                        // Example: channels 0 and 2 are available and the values are {0.1, 0.3},
                        // which gives {0.1, 0, 0.3, 0, 0, 0, 0, 0}.
                        double[] values = _model.GetOffsetList();
                        List<double> offsets = new List<double>();
                        for (int i = 0, j = 0; i < channelCount; i++)
                        {
                            if (_channelAvailable[i])
                            {
                                offsets.Add(values[j++]);
                            }
                            else
                            {
                                offsets.Add(0);
                            }
                        }

                        OffsetsChangedEventArgs offsetsChangedEventArgs = new OffsetsChangedEventArgs()
                        {
                            SerialNumber = _model.SerialNumber,
                            Values = offsets.ToArray(),
                        };
                        // Goes through the same handler as the application-wide event, so the icon
                        // and tooltip are refreshed the same way.
                        OnOffsetsChangedEvent(offsetsChangedEventArgs);

                        IsLogging = _model.IsLogging();
                        InitLoggingData();
                        QueryData();
                        StartLoggingMonitor();

                        ChartContentDiscription = this.localizationService.GetLocalizationString(ChartTitleWhenLiving);
                    }
                    catch (Exception exception)
                    {
                        StopTask();
                        ShowMessage(localizationService.GetLocalizationString(UpTempLocalizationKey.QueryAfterOpenDeviceFailed));
                        LogError(exception, "Start query after open failed");
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns at once if polling is not running. Otherwise it stops the timer, waits up to one
        /// timer period for a tick in progress, then appends a NaN entry to every channel just
        /// after the last sample. When drawn, that NaN separates the data before the stop from the
        /// data after it. Finally it clears DeviceOpened.
        /// </summary>
        private void StopTask()
        {
            if (_timer.Enabled == false)
            {
                return;
            }

            _timer.Stop();
            // Example: with a 720 ms interval this waits at most 720 ms and then carries on even
            // if the tick is still running.
            _stopEvent.WaitOne((int)_timer.Interval, false);

            if (_isLogging && _startIndexInDataSet != null)
            {
                // Dataset columns are numbered from 1, so column n lies (n − 1) intervals after
                // the dataset start. Example: start 12:00:00, interval 2 s and column 5 give
                // 12:00:08. Clearing the column afterwards makes the next logged tick read it
                // again.
                DateTime currentDataTime = _startTimeInDataSet
                    .AddSeconds(_intervalInDataSetInSec * (_startIndexInDataSet.Value - 1));

                for (int i = 0; i < channelCount; ++i)
                {
                    _model.DataCollection[i].Item2
                        .Add(new Tuple<DateTime, double>(currentDataTime.AddMilliseconds(10), Double.NaN));
                }

                _startIndexInDataSet = null;
            }
            else
            {
                for (int i = 0; i < channelCount; ++i)
                {
                    _model.DataCollection[i].Item2.Add(new Tuple<DateTime, double>(_currentTime.AddMilliseconds(10), double.NaN));
                }
            }

            DeviceOpened = false;
        }

        /// <summary>
        /// Time of the last recorded sample. Ticks whose time is earlier are dropped, so times in
        /// DataCollection never go backwards.
        /// </summary>
        private DateTime _currentTime;

        /// <summary>
        /// Reads from the dataset being logged once the monitor has refreshed the dataset list, and
        /// from the live channels otherwise. Each recorded sample adds one entry per channel to
        /// DataCollection in Celsius and queues a chart job. Any failure stops polling and shows a
        /// single error message.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_availableChannelCount == 0)
            {
                return;
            }

            try
            {
                // Signalled again in finally, so StopTask waits for a tick that is running.
                _stopEvent.Reset();
                if (_isLogging && _loggingListUpdated)
                {
                    DateTime dateTime;
                    double[] temp;

                    // First logged tick: it records the newest column and the dataset's start time
                    // and interval, which the later branch builds on. This path returns without a
                    // sample when there is no dataset yet.
                    if (_startIndexInDataSet == null)
                    {
                        if (DataSetCount < 1)
                        {
                            return;
                        }

                        _startIndexInDataSet = _model.GetSelectedDataSetColumn();
                        if (_startIndexInDataSet == 0)
                        {
                            _startIndexInDataSet = null;
                            return;  // core may not be ready
                        }

                        _startTimeInDataSet = _model.GetCurrentDataSetStartTime();
                        _intervalInDataSetInSec = (int)_model.GetSelectedLoggingInterval().TotalSeconds;

                        dateTime = _startTimeInDataSet
                            .AddSeconds(_intervalInDataSetInSec * (_startIndexInDataSet.Value - 1));

                        // A column older than the last sample is dropped. For example, after live
                        // readings ran ahead of the logged timestamps.
                        if (dateTime < _currentTime)
                        {
                            return;
                        }

                        _currentTime = dateTime;

                        temp = new double[channelCount];
                        _model.GetValuesOfSelectedDataSetByColumnId((int)_startIndexInDataSet, temp);

                        // count indexes the cards, which skip unavailable channels; i is the
                        // channel number.
                        for (byte i = 0, count = 0; i < channelCount; i++)
                        {
                            if (_channelAvailable[i])
                            {
                                SensorValues[count++].Value = temp[i];
                                // SensorValues shows the reading in the current unit.
                                // DataCollection stores Celsius for the drawn channels, and the F
                                // and K series are derived from it later.
                                temp[i] = ConvertCurrentTemperatureToCelsius(temp[i]);
                            }
                            _model.DataCollection[i].Item2.Add(
                                new Tuple<DateTime, double>(dateTime, temp[i]));
                        }
                    }
                    else
                    {
                        // Read current dataset
                        uint columnIdInCurrentDataset = _model.GetSelectedDataSetColumn();
                        // No new column since the last tick, so nothing is recorded.
                        if (columnIdInCurrentDataset <= _startIndexInDataSet)
                        {
                            return;
                        }

                        // Update UI
                        DataSets[DataSetCount - 1].Count = columnIdInCurrentDataset;
                        // Catches up on every column added since the last tick. Example: the last
                        // column read was 5 and the device is at 8, so columns 6, 7 and 8 each
                        // become one sample with their own timestamps.
                        for (int columnId = (int)_startIndexInDataSet + 1; columnId <= columnIdInCurrentDataset; ++columnId)
                        {
                            dateTime = _startTimeInDataSet.AddSeconds(_intervalInDataSetInSec * (columnId - 1));
                            if (dateTime < _currentTime)
                            {
                                continue;
                            }

                            _currentTime = dateTime;

                            temp = new double[channelCount];
                            _model.GetValuesOfSelectedDataSetByColumnId(columnId, temp);

                            for (ushort i = 0, count = 0; i < channelCount; i++)
                            {
                                if (_channelAvailable[i])
                                {
                                    SensorValues[count++].Value = temp[i];
                                    temp[i] = ConvertCurrentTemperatureToCelsius(temp[i]);
                                }
                            }

                            // Every channel gets an entry, as in the live branch, because
                            // GroupTask_Task takes the count from channel 0.
                            for (byte i = 0; i < channelCount; i++)
                            {
                                _model.DataCollection[i].Item2.Add(
                                    new Tuple<DateTime, double>(dateTime, temp[i]));
                            }
                        }

                        // Remembers the newest column so that the next tick starts after it.
                        _startIndexInDataSet = columnIdInCurrentDataset;
                    }

                    // Queues a chart update. The job itself draws whatever entries are new,
                    // however many ticks have passed.
                    _groupTask.Add(0);
                }
                else
                {
                    // Leaving logging mode forgets the dataset column, so the first logged tick
                    // after this re-reads it.
                    _startIndexInDataSet = null;

                    double[] temperatures = new double[channelCount];
                    DateTime now = DateTime.Now;

                    // Drops the tick if the clock is behind the last sample, for example after
                    // logged timestamps that lay ahead of it.
                    if (now < _currentTime)
                    {
                        return;
                    }

                    _currentTime = now;

                    // With one available channel only that channel is read, by its 1-based number,
                    // and a NaN reading skips the tick. Otherwise all channels are read in one
                    // call, and a null result skips the tick.
                    if (_availableChannelCount == 1)
                    {
                        int index = -1;
                        for (ushort i = 0; i < channelCount; i++)
                        {
                            if (_channelAvailable[i])
                            {
                                index = i;
                                break;
                            }
                        }
                        temperatures[index] = _model.GetChannelTemperature((byte)(index + 1));

                        if (Double.IsNaN(temperatures[index]))
                        {
                            return;
                        }
                    }
                    else
                    {
                        temperatures = _model.GetAllChannelTemperature();
                        //isNaN数据占位
                        if (temperatures == null)
                        {
                            return;
                        }
                    }

                    // Cards show the reading in the current unit, while the array is converted in
                    // place to Celsius for storage.
                    for (ushort i = 0, count = 0; i < channelCount; i++)
                    {
                        if (_channelAvailable[i])
                        {
                            SensorValues[count++].Value = temperatures[i];
                            temperatures[i] = ConvertCurrentTemperatureToCelsius(temperatures[i]);
                        }
                    }

                    for (int i = 0; i < channelCount; i++)
                    {
                        // Every channel gets an entry, rounded to three decimals, so all
                        // DataCollection lists stay the same length.
                        _model.DataCollection[i].Item2.Add(new Tuple<DateTime, double>(_currentTime, Math.Round(temperatures[i], 3)));
                    }

                    _groupTask.Add(0);
                }
            }
            catch (Exception exception)
            {
                // ShowOneMessage is used because this repeats on every tick; it keeps a second
                // dialog from opening while one is still shown.
                StopTask();
                ShowOneMessage(localizationService.GetLocalizationString(UpTempLocalizationKey.QueryFailed));
                LogError(exception, "Query temperature data failed");
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so StopTask is
                // never left waiting for the full interval after a tick that has finished.
                _stopEvent.Set();
            }
        }

        /// <summary>
        /// Converts a device reading in the current unit to Celsius. An unknown unit yields 0.
        /// </summary>
        private double ConvertCurrentTemperatureToCelsius(double temp)
        {
            switch (temperatureUnitService.CurrentUnit)
            {
                case DegreeUnit.Celsius:
                    return temp;
                case DegreeUnit.Fahrenheit:
                    return TemperatureUnitService.GetCelsiusFromFahrenheit(temp);
                case DegreeUnit.Kelvin:
                    return TemperatureUnitService.GetCelsiusFromKelvin(temp);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Holds the semaphore throughout and does nothing while a loaded dataset is shown. It
        /// copies DataCollection entries from _indexOfDataInChart up to channel 0's count into all
        /// three series of each available channel. Channel 0's count serves for all channels
        /// because every writer appends to each channel together. -999 in Celsius becomes NaN in
        /// all three units.
        /// </summary>
        private void GroupTask_Task(object sender, TaskEventArgs e)
        {
            try
            {
                _updateChartSemaphore.Wait();
                if (_isDataLoadedFromDevice)
                {
                    return;
                }

                int count = _model.DataCollection[0].Item2.Count;
                for (int i = 0; i < channelCount; i++)
                {
                    if (_channelAvailable[i])
                    {
                        for (int j = _indexOfDataInChart; j < count; j++)
                        {
                            DateTime time = _model.DataCollection[i].Item2[j].Item1;
                            // The first drawn sample fixes the chart's start time and the lower
                            // bound of the visible range, until ClearCommandExecute resets
                            // _startTime.
                            if (_startTime == null)
                            {
                                _startTime = time;
                                _visibleRangeLimit.Min = time;
                                if (_mainChartDuration < _zoomConstrain)
                                {
                                    _mainChartDuration = _zoomConstrain;
                                }
                            }

                            // Fahrenheit and Kelvin are derived from the stored Celsius value and
                            // rounded to three decimals, to match the rounding used for live
                            // readings.
                            double temperatureC = _model.DataCollection[i].Item2[j].Item2;
                            double temperatureF = Math.Round(TemperatureUnitService
                                    .GetFahrenheitFromCelsius(temperatureC), 3);
                            double temperatureK = Math.Round(TemperatureUnitService
                                    .GetKelvinFromCelsius(temperatureC), 3);

                            if (temperatureC == -999 || temperatureF == -999 || temperatureK == -999)
                            {
                                _logService.CheckAndLog(i, time, -999, _sensorTypeStr);

                                temperatureC = Double.NaN;
                                temperatureF = Double.NaN;
                                temperatureK = Double.NaN;
                            }
                            else
                            {
                                _logService.CheckAndLog(i, time, temperatureC, _sensorTypeStr);
                            }

                            _dataSeries[i].Append(time, temperatureC);
                            _dataSeriesF[i].Append(time, temperatureF);
                            _dataSeriesK[i].Append(time, temperatureK);
                            // The upper bound follows the newest drawn time.
                            _visibleRangeLimit = new DateRange(_visibleRangeLimit.Min, time);
                        }
                    }
                }

                // The next job starts from here, so each entry is drawn once.
                _indexOfDataInChart = count;

                //没有传感器在线，修改显示的时间范围
                if (_visibleRangeLimit.Max == _visibleRangeLimit.Min)
                {
                    // Example: no data span yet, Min 12:00:00 and a 540 ms zoom give 12:00:00 to
                    // 12:00:00.54.
                    _visibleRange = new DateRange(_visibleRangeLimit.Min, _visibleRangeLimit.Min + _zoomConstrain);
                    OnPropertyChanged(nameof(VisibleRange));
                    return;
                }

                // Trailing window. Example: start 12:00:00, newest 12:00:25 and a 10 s window give
                // 12:00:15–12:00:25. With the newest at 12:00:06 the range stays
                // 12:00:00–12:00:06. The field is written directly, so the setter's clamp and
                // pause logic is skipped.
                _visibleRange = new DateRange(
                    ((_visibleRangeLimit.Max - _startTime) > _mainChartDuration)
                        ? (_visibleRangeLimit.Max - _mainChartDuration) : _startTime.Value, _visibleRangeLimit.Max);

                OnPropertyChanged(nameof(VisibleRange));
            }
            catch (Exception exception)
            {
                StopTask();
                ShowOneMessage(localizationService.GetLocalizationString(UpTempLocalizationKey.AppendChartDataFailed));

                LogError(exception, "Append temperature data to chart failed");
            }
            finally
            {
                _updateChartSemaphore.Release();
            }
        }

        /// <summary>
        /// Reads one sample at once on the calling thread, so the display updates without waiting a
        /// full period. It then starts the timer and the chart job and marks the device as opened.
        /// </summary>
        private void QueryData()
        {
            Timer_Elapsed(null, null);
            _timer.Start();
            _groupTask.Resume();
            DeviceOpened = true;
        }


        /// <summary>
        /// Stops polling if it runs, empties every series and every DataCollection list, and resets
        /// the start time and draw index so the next sample starts a fresh range. It restarts
        /// polling if it had been running and clears the log service.
        /// </summary>
        private void ClearCommandExecute()
        {
            bool isDeviceOpened = false;
            if (_timer.Enabled)
            {
                StopTask();
                isDeviceOpened = true;
            }

            foreach (IDataSeries<DateTime, double> dataSeries in _dataSeries)
            {
                dataSeries.Clear();
            }

            foreach (IDataSeries<DateTime, double> dataSeries in _dataSeriesF)
            {
                dataSeries.Clear();
            }

            foreach (IDataSeries<DateTime, double> dataSeries in _dataSeriesK)
            {
                dataSeries.Clear();
            }

            foreach (var item in _model.DataCollection)
            {
                item.Item2.Clear();
            }
            _startTime = null;
            _indexOfDataInChart = 0;

            if (isDeviceOpened)
            {
                QueryData();
            }

            _logService.Clear();
        }

        public TimeSpan MainChartDuration
        {
            get { return _mainChartDuration; }
            set { SetProperty(ref _mainChartDuration, value); }
        }

        public DelegateCommand ConfigureCommand { get; private set; }
        public ICommand ClearCommand { get; private set; }
        public DelegateCommand SwitchToggleCommand { get; private set; }

        /// <summary>
        /// Opens the configuration window modally with its own region manager and initialises its
        /// view model once it has loaded. On OK while a loaded dataset is shown, only the recorded
        /// live data is dropped. Otherwise the chart and series are rebuilt and polling restarts if
        /// it was running before.
        /// </summary>
        private void ConfigCommandExecute()
        {
            IRegionManager regionManager = ServiceLocator.Current.GetInstance<IRegionManager>().CreateRegionManager();

            ConfigurationWindow window = new ConfigurationWindow
            {
                DataContext = new ConfigurationWindowViewModel(_model, regionManager),
            };
            RegionManager.SetRegionManager(window, regionManager);

            window.Owner = Application.Current.MainWindow;

            window.Loaded += (s, e) =>
            {
                var vm = window.DataContext as ConfigurationWindowViewModel;
                vm.Init();
            };

            // Read before the dialog, because the StopTask call below changes the timer state.
            bool isDeviceOpened = _timer.Enabled;

            _owmService.RegisterOpenedObject(_model.SerialNumber,
                new OpenedWindow(_model.SerialNumber, window));
            if (window.ShowDialog() == true)
            {
                if (_isDataLoadedFromDevice)
                {
                    foreach (var item in _model.DataCollection)
                    {
                        item.Item2.Clear();
                    }
                    _indexOfDataInChart = 0;
                    // Returns before the offset icon refresh, which runs only after a live-mode
                    // rebuild.
                    return;
                }
                else
                {
                    try
                    {
                        StopTask();
                        ClearCommandExecute();

                        ChartContentDiscription = this.localizationService.GetLocalizationString(ChartTitleWhenLiving);

                        InitLoggingData();

                        RenderableSeries.Clear();
                        _dataSeries.Clear();
                        _dataSeriesF.Clear();
                        _dataSeriesK.Clear();
                        InitSeries();

                        if (isDeviceOpened)
                        {
                            // Blocks the calling thread for one second before polling restarts.
                            Thread.Sleep(1000);
                            QueryData();
                        }
                    }
                    catch (Exception exception)
                    {
                        StopTask();
                        ShowMessage(localizationService.GetLocalizationString(UpTempLocalizationKey.QueryAfterCofigFailed));

                        LogError(exception, "Restart query after configuration failed");
                    }
                }

                //更新warningicon状态
                UpdateIsOffsetWarnIconToolTip();
                UpdateOffsetsWarnIconToolTip();
            }
        }

        /// <summary>
        /// Configuration is locked while the device is logging. IsLogging raises CanExecuteChanged
        /// when this changes.
        /// </summary>
        private bool ConfigCommandCanExecute()
        {
            return (_isLogging == false);
        }

        private bool SwitchToggleCommandCanExecute()
        {
            return (_isLoadingData == false);
        }

        /// <summary>
        /// Acts on the value DeviceOpened already holds: true starts polling and false stops it.
        /// When a stored dataset is on the chart, starting first rebuilds the live series from the
        /// device's channel set, because loading replaced them.
        /// </summary>
        private void SwitchToggleCommandExecute()
        {
            if (DeviceOpened)
            {
                if (_isDataLoadedFromDevice)
                {
                    ClearCommandExecute();

                    _dataSeries.Clear();
                    _dataSeriesF.Clear();
                    _dataSeriesK.Clear();

                    RenderableSeries.Clear();

                    InitSeries();
                }

                _isDataLoadedFromDevice = false;
                QueryData();

                ChartContentDiscription = this.localizationService.GetLocalizationString(UpTempLocalizationKey.LiveData);
            }
            else
            {
                StopTask();
            }
        }

        /// <summary>
        /// Writes a CSV file: a Time column followed by one column per drawn line, headed with the
        /// unit symbol. Each row takes its time from the first line, writes values with two
        /// decimals and leaves NaN cells empty. Rows where every value is NaN are skipped. Errors
        /// show a message and are logged.
        /// </summary>
        private void SaveCommandExecute()
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "csv files|*.csv",
            };

            _owmService.RegisterOpenedObject(_model.SerialNumber,
                new OpenedDialog(_model.SerialNumber, dialog));
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    using (FileStream fsw = File.Open(dialog.FileName, FileMode.Create))
                    {
                        using (StreamWriter writer = new StreamWriter(fsw, Encoding.UTF8))
                        {
                            writer.Write("Time,");
                            foreach (IRenderableSeries series in RenderableSeries)
                            {
                                writer.Write(series.DataSeries.SeriesName + " ["
                                    + temperatureUnitService.CurrentUnit.GetSymbol() + "],");
                            }
                            writer.WriteLine();

                            // With no drawn lines only the header line is written.
                            if (RenderableSeries.Count == 0)
                            {
                                _owmService.UnregisterOpenedObject(_model.SerialNumber);
                                return;
                            }

                            // Stops at the shortest series. Example: lines with 10 and 8 points
                            // give 8 data rows.
                            int size = int.MaxValue;
                            foreach (IRenderableSeries series in RenderableSeries)
                            {
                                if (size > series.DataSeries.Count)
                                {
                                    size = series.DataSeries.Count;
                                }
                            }

                            for (int i = 0; i < size; i++)
                            {
                                StringBuilder builder = new StringBuilder();
                                builder.Append(string.Format("{0},", RenderableSeries[0].DataSeries.XValues[i]));
                                int NaNCount = 0;
                                foreach (IRenderableSeries series in RenderableSeries)
                                {
                                    try
                                    {
                                        double temperature = (double)series.DataSeries.YValues[i];
                                        if (double.IsNaN(temperature))
                                        {
                                            NaNCount++;
                                            builder.Append(",");
                                        }
                                        else
                                        {
                                            builder.Append(string.Format("{0:F2},", temperature));
                                        }

                                    }
                                    catch (Exception exception)
                                    {
                                        // Wraps the failed read in a new exception. The outer
                                        // catch turns it into the save-failed message.
                                        throw new Exception("reading data from model data failed. Index out of range.", exception);
                                    }
                                }

                                if (NaNCount != RenderableSeries.Count)
                                {
                                    writer.WriteLine(builder.ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    ShowMessage(localizationService.GetLocalizationString(UpTempLocalizationKey.SaveFileFailed));

                    LogError(exception, "Save file failed");
                }
            }

            _owmService.UnregisterOpenedObject(_model.SerialNumber);
        }

        private void LogError(Exception e, string message)
        {
            logger.Error(e, message);
        }

        /// <summary>
        /// Suppressed while the device is not working. The flag stays set until the awaited
        /// dispatcher operation finishes, that is until the modal box closes, so repeated failures
        /// show one box at a time.
        /// </summary>
        private async void ShowOneMessage(string message)
        {
            //隐藏运行时因配置更改引发的异常
            if (!_isDeviceWorking)
            {
                return;
            }

            if (_messageShowed == false)
            {
                _messageShowed = true;
                await _dispatcher.BeginInvoke((Action)(() =>
                {
                    MessageBox.Show(message, localizationService.GetLocalizationString(UpTempLocalizationKey.Error));
                }));
                _messageShowed = false;
            }
        }

        /// <summary>
        /// Suppressed while the device is not working. Otherwise it blocks the calling thread until
        /// the user closes the box.
        /// </summary>
        private void ShowMessage(string message)
        {
            //隐藏运行时因配置更改引发的异常
            if (!_isDeviceWorking)
            {
                return;
            }

            _dispatcher.Invoke(new Func<MessageBoxResult>(() =>
            {
                return MessageBox.Show(message,
                localizationService.GetLocalizationString(UpTempLocalizationKey.Error));
            }));
        }

        //view模式切换至空图状态
        public void SetViewMode(bool isViewMode)
        {
            // Entering view mode pauses the chart job and stops VisibleRange from resuming it.
            // Leaving reassigns VisibleRange to itself, so the setter's clamp and pause/resume
            // logic run again.
            if (isViewMode)
            {
                _groupTask.Pause();
                _manualStop = true;
            }
            else
            {
                _manualStop = false;
                VisibleRange = _visibleRange;
            }
        }

        #region chart table switch

        /// <summary>
        /// Saved per device on unloading and restored on Loaded.
        /// </summary>
        public bool IsChartDisplayMode
        {
            get { return _isChartDisplayMode; }
            set { SetProperty(ref _isChartDisplayMode, value); }
        }

        #region switch Command

        /// <summary>
        /// 前台交付命令
        /// </summary>
        public DelegateCommand SwitchDisplayModeCommand { get; private set; }

        private void SwitchDisplayModeCommandExecute()
        {
            IsChartDisplayMode = !IsChartDisplayMode;
        }

        #endregion

        private void InitTabelModeCommande()
        {
            SwitchDisplayModeCommand = new DelegateCommand(SwitchDisplayModeCommandExecute);
        }

        #endregion

        #region logging
        /// <summary>
        /// Placeholder bounds. UpdateLoggingIntervalRange replaces them with the device's range in
        /// the current unit.
        /// </summary>
        public int LoggingIntervalMax { get; private set; } = 360;

        public int LoggingIntervalMin { get; private set; } = 1;

        /// <summary>
        /// Converts the value from the current unit to seconds, writes it to the device and reads
        /// the stored value back into the field, so the field shows what the device holds. Example:
        /// Minutes and 5 give 300 s, and a read-back of 300 s gives 5. The change is raised even if
        /// a call failed.
        /// </summary>
        public int LoggingInterval
        {
            get { return _loggingInterval; }
            set
            {
                int loggingIntervalInSec = GetLoggingIntervalInSec(value);
                ExecuteCommand(() => { _model.SetLoggingInterval((uint)loggingIntervalInSec); },
                    localizationService.GetLocalizationString(UpTempLocalizationKey.SetLogIntervalFailed));

                ExecuteCommand(() =>
                {
                    _loggingInterval = GetLoggingIntervalInCurrentUnit((int)_model.GetLoggingInterval());
                }, localizationService.GetLocalizationString(UpTempLocalizationKey.GetLogIntervalFailed));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes the name for the next dataset and then reads it back from the device, so the
        /// field holds the device's value.
        /// </summary>
        public string LoggingName
        {
            get { return _loggingName; }
            set
            {
                ExecuteCommand(() => { _model.SetNameNextDataSet(value); },
                    localizationService.GetLocalizationString(UpTempLocalizationKey.SetLogNameFailed));

                ExecuteCommand(() => { _loggingName = _model.GetNameNextDataSet(); },
                    localizationService.GetLocalizationString(UpTempLocalizationKey.GetLogNameFailed));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Number of datasets on the device. The newest dataset is at DataSets[DataSetCount - 1].
        /// </summary>
        public ushort DataSetCount
        {
            get { return _dataSetCount; }
            set { SetProperty(ref _dataSetCount, value); }
        }

        public MeasurementUnit[] LoggingIntervalUnit { get; } =
            Enum.GetValues(typeof(MeasurementUnit)).OfType<MeasurementUnit>().ToArray();

        public bool[] OverwriteSource { get; } = { true, false };

        private string _loggingName;
        private MeasurementUnit _currentLoggingIntervalUnit;

        /// <summary>
        /// The seconds value is computed with the old unit before the unit changes, then converted
        /// to the new one. Example: 2 minutes is 120 s; switching to Hours gives 0, which
        /// UpdateLoggingIntervalRange then raises to LoggingIntervalMin and writes to the device.
        /// </summary>
        public MeasurementUnit CurrentLoggingIntervalUnit
        {
            get { return _currentLoggingIntervalUnit; }
            set
            {
                int seconds = GetLoggingIntervalInSec(_loggingInterval);
                SetProperty(ref _currentLoggingIntervalUnit, value);
                if (_loggingInterval >= 0)
                    _loggingInterval = GetLoggingIntervalInCurrentUnit(seconds);
                UpdateLoggingIntervalRange();
            }
        }

        #region _loggingTask
        /// <summary>
        /// Device limits for the logging interval, in seconds, read in InitLoggingData.
        /// </summary>
        private uint _loggingIntervalRangeMax;
        private uint _loggingIntervalRangeMin;
        Task _loggingMonitorTask;
        CancellationTokenSource _loggingMonitorCancellationTokenSource;
        /// <summary>
        /// False while the dataset list is being refreshed after logging starts or stops.
        /// Timer_Elapsed reads dataset columns only when it is true.
        /// </summary>
        private bool _loggingListUpdated = false;

        /// <summary>
        /// Starts the monitor only if none is running. Every 500 ms it compares the device's
        /// logging state with IsLogging. On a change it refreshes the dataset list, showing a
        /// dialog only on the first failure, and retries every 500 ms until it succeeds or is
        /// cancelled. While logging it updates the newest dataset's column count. Errors are logged
        /// and the loop continues.
        /// </summary>
        private void StartLoggingMonitor()
        {
            if (_loggingMonitorTask != null)
            {
                return;
            }

            _loggingMonitorCancellationTokenSource = new CancellationTokenSource();
            _loggingMonitorTask = Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        try
                        {
                            if (_loggingMonitorCancellationTokenSource.IsCancellationRequested)
                            {
                                break;
                            }

                            bool currentLogging = _model.IsLogging();
                            if (currentLogging != IsLogging)
                            {
                                _loggingListUpdated = false;

                                IsLogging = currentLogging;

                                // trying updating logging info until success
                                if (UpdateLoggingDataList(true) == false)
                                {
                                    do
                                    {
                                        Thread.Sleep(500);
                                    } while (!_loggingMonitorCancellationTokenSource.IsCancellationRequested
                                             && UpdateLoggingDataList(false) == false);
                                }

                                _loggingListUpdated = true;
                            }

                            if (currentLogging)
                            {
                                DataSets[DataSetCount - 1].Count = _model.GetSelectedDataSetColumn();
                            }
                        }
                        catch (Exception exception)
                        {
                            logger.Error(exception, "Monitor gets error!");
                        }

                        Thread.Sleep(500);
                    }
                }
                catch
                { }
            }, _loggingMonitorCancellationTokenSource.Token);
        }

        /// <summary>
        /// Cancels the monitor and blocks the caller until the loop notices, which can take up to
        /// one 500 ms sleep. It then clears both fields so StartLoggingMonitor can create a new
        /// one.
        /// </summary>
        private void StopLoggingMonitor()
        {
            if (_loggingMonitorTask == null)
            {
                return;
            }

            _loggingMonitorCancellationTokenSource?.Cancel();
            _loggingMonitorTask.Wait();
            _loggingMonitorTask = null;
            _loggingMonitorCancellationTokenSource = null;
        }

        /// <summary>
        /// Example: 3 in Hours gives 10800 s. An unknown unit gives 0.
        /// </summary>
        private int GetLoggingIntervalInSec(int value)
        {
            switch (CurrentLoggingIntervalUnit)
            {
                case MeasurementUnit.Seconds:
                    return value;
                case MeasurementUnit.Minutes:
                    return value * 60;
                case MeasurementUnit.Hours:
                    return value * 3600;
                case MeasurementUnit.Days:
                    return value * 86400;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Truncates to whole units. Example: 90 s in Minutes gives 1.
        /// </summary>
        private int GetLoggingIntervalInCurrentUnit(int sec)
        {
            TimeSpan span = TimeSpan.FromSeconds(sec);

            switch (CurrentLoggingIntervalUnit)
            {
                case MeasurementUnit.Seconds:
                    return sec;
                case MeasurementUnit.Minutes:
                    return (int)span.TotalMinutes;
                case MeasurementUnit.Hours:
                    return (int)span.TotalHours;
                case MeasurementUnit.Days:

                    return (int)span.TotalDays;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Converts the device's range in seconds into the current unit, where every unit other
        /// than Seconds has a minimum of 1 for both bounds. Example: 1 s to 86400 s in Hours gives
        /// 1 to 24. It then clamps the current interval and writes it through LoggingInterval, so
        /// the device is written even when the value was already in range.
        /// </summary>
        private void UpdateLoggingIntervalRange()
        {
            TimeSpan maxSpan = TimeSpan.FromSeconds(_loggingIntervalRangeMax);
            TimeSpan minSpan = TimeSpan.FromSeconds(_loggingIntervalRangeMin);

            switch (CurrentLoggingIntervalUnit)
            {
                case MeasurementUnit.Seconds:
                    LoggingIntervalMin = (int)minSpan.TotalSeconds;
                    LoggingIntervalMax = (int)maxSpan.TotalSeconds;
                    break;
                case MeasurementUnit.Minutes:
                    LoggingIntervalMin = (int)minSpan.TotalMinutes <= 0 ? 1 : (int)minSpan.TotalMinutes;
                    LoggingIntervalMax = (int)maxSpan.TotalMinutes <= 0 ? 1 : (int)maxSpan.TotalMinutes;
                    break;
                case MeasurementUnit.Hours:
                    LoggingIntervalMin = (int)minSpan.TotalHours <= 0 ? 1 : (int)minSpan.TotalHours;
                    LoggingIntervalMax = (int)maxSpan.TotalHours <= 0 ? 1 : (int)maxSpan.TotalHours;
                    break;
                case MeasurementUnit.Days:

                    LoggingIntervalMin = (int)minSpan.TotalDays <= 0 ? 1 : (int)minSpan.TotalDays;
                    LoggingIntervalMax = (int)maxSpan.TotalDays <= 0 ? 1 : (int)maxSpan.TotalDays;
                    break;
            }

            OnPropertyChanged(nameof(LoggingIntervalMax));
            OnPropertyChanged(nameof(LoggingIntervalMin));

            // Nothing is clamped or written before the interval has first been read from the
            // device.
            if (_loggingInterval < 0)
            {
                return;
            }

            if (_loggingInterval < LoggingIntervalMin)
            {
                LoggingInterval = LoggingIntervalMin;
            }
            else if (_loggingInterval > LoggingIntervalMax)
            {
                LoggingInterval = LoggingIntervalMax;
            }
            else
            {
                LoggingInterval = _loggingInterval;
            }
        }
        #endregion

        #region loggingDataSource
        private void InitLoggingCommands()
        {
            LoadToChartCommand = new DelegateCommand(LoadToChartCommandExecute, LoadToChartCommandCanExecute);
            CancelLoadingCommand = new DelegateCommand(CancelLoadingCommandExecute, CancelLoadingCommandCanExecute);
            ClearDataSetsCommand = new DelegateCommand(ClearDataSetsCommandExecute, ClearDataSetsCommandCanExecute);
            SaveToDeviceCommand = new DelegateCommand(SaveToDeviceCommandExecute);
            SwitchLogTooggleCommand = new DelegateCommand(SwitchLogToggleCommandExecute, SwitchLogToggleCommandCanExecute);
        }

        /// <summary>
        /// The range is set first, while _loggingInterval may still be -1, so the first call writes
        /// nothing to the device. The interval is then read directly. The name has its double
        /// quotes trimmed and goes through the LoggingName setter, which writes it and reads it
        /// back. Finally the logging state and dataset list are refreshed.
        /// </summary>
        private void InitLoggingData()
        {
            _loggingIntervalRangeMax = _model.GetLoggingIntervalMax();
            _loggingIntervalRangeMin = _model.GetLoggingIntervalMin();
            UpdateLoggingIntervalRange();
            _loggingInterval = GetLoggingIntervalInCurrentUnit((int)_model.GetLoggingInterval());
            OnPropertyChanged(nameof(LoggingInterval));
            LoggingName = _model.GetNameNextDataSet().Trim(new char[] { '\"' });

            IsLogging = _model.IsLogging();
            UpdateLoggingDataList();

        }

        /// <summary>
        /// Changing the selection re-evaluates LoadToChartCommand, which needs an id of 0 or more.
        /// </summary>
        public int SelectedDataSetId
        {
            get { return _selectedDataSetId; }
            set
            {
                SetProperty(ref _selectedDataSetId, value);
                this.LoadToChartCommand?.RaiseCanExecuteChanged();
            }
        }


        /// <summary>
        /// 前台交付命令
        /// </summary>
        public DelegateCommand SaveToDeviceCommand { get; private set; }
        /// <summary>
        /// Failure goes through ExecuteCommand, which also stops polling.
        /// </summary>
        private void SaveToDeviceCommandExecute()
        {
            ExecuteCommand(() => _model.SaveToNVMEM(), localizationService.GetLocalizationString(UpTempLocalizationKey.SaveToDeviceFailed));
        }

        private bool _isLoadingData;
        private bool _isDataLoadedFromDevice;
        /// <summary>
        /// Changes enable or disable the load, cancel, toggle and clear commands, so it must not be
        /// set before InitLoggingCommands has run.
        /// </summary>
        public bool IsLoadingData
        {
            get { return _isLoadingData; }
            set
            {
                SetProperty(ref _isLoadingData, value);
                // load action not finished
                this.LoadToChartCommand.RaiseCanExecuteChanged();
                // data is not ready yet
                this.SwitchToggleCommand.RaiseCanExecuteChanged();
                this.SwitchLogTooggleCommand.RaiseCanExecuteChanged();
                // not allowed to change log config while actions in progress
                this.ClearDataSetsCommand.RaiseCanExecuteChanged();
                this.CancelLoadingCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand CancelLoadingCommand { get; private set; }

        CancellationTokenSource _lodingDataCancellationTokenSource;
        private Task _loadingDataTask;
        /// <summary>
        /// Cancels the running load and blocks until its task ends. The task swallows the
        /// cancellation exception, so Wait returns normally. Enabled only while loading.
        /// </summary>
        private void CancelLoadingCommandExecute()
        {
            _lodingDataCancellationTokenSource.Cancel();
            _loadingDataTask.Wait();
        }

        private bool CancelLoadingCommandCanExecute()
        {
            return _isLoadingData;
        }

        /// <summary>
        /// Gives the label prefix for series and card names. An unknown sensor type gives null,
        /// which string.Format writes as empty, so names come out as " 1", " 2" and so on.
        /// </summary>
        private string GetSensorTypeStr(Thorlabs.TLUP_32.Interop.TLUP_TEMP_SOURCE sensorType)
        {
            switch (sensorType)
            {
                case Thorlabs.TLUP_32.Interop.TLUP_TEMP_SOURCE.TLUP_TS_RTD:
                    return "RTD";
                case Thorlabs.TLUP_32.Interop.TLUP_TEMP_SOURCE.TLUP_TS_THERMOCOUPLE:
                    return "Thermocouple";
                case Thorlabs.TLUP_32.Interop.TLUP_TEMP_SOURCE.TLUP_TS_THERMISTOR:
                    return "Thermistor";
                default:
                    return null;
            }
        }

        public DelegateCommand LoadToChartCommand { get; private set; }
        /// <summary>
        /// Stops the monitor, then holds the chart semaphore for the whole load so GroupTask_Task
        /// cannot draw live data in between. It selects the dataset, stops polling and rebuilds the
        /// series for the dataset's channels. A background task then fills all three units column
        /// by column. The finally block releases the semaphore, reselects the newest dataset,
        /// clears IsLoadingData and restarts the monitor on every path.
        /// </summary>
        private async void LoadToChartCommandExecute()
        {
            StopLoggingMonitor();

            try
            {
                _updateChartSemaphore.Wait();
                IsLoadingData = true;
                // The model numbers datasets from 1, so the zero-based selection is shifted by
                // one.
                _model.SetSelectedData((ushort)(_selectedDataSetId + 1));

                DeviceOpened = false;
                StopTask();

                uint ColumnCount = _model.GetSelectedDataSetColumn();
                // Fewer than two columns shows a warning and returns; the finally block still
                // restores the selection and the monitor.
                if (ColumnCount < MIN_VALID_COLUMN_COUNT)
                {
                    MessageBox.Show(localizationService.GetLocalizationString(UpTempLocalizationKey.DataTooShort),
                                    localizationService.GetLocalizationString(UpTempLocalizationKey.Warning));
                    IsOffsetsWarnIconShowed = false;
                    return;
                }

                _logService.Clear();

                RenderableSeries.Clear();

                _dataSeries.Clear();
                _dataSeriesF.Clear();
                _dataSeriesK.Clear();
                _model.GetSelectedDataSetRow();
                TimeSpan interval = _model.GetSelectedLoggingInterval();

                // Channel availability now follows the loaded dataset, so InitSeries must run
                // again before live polling. SwitchToggleCommandExecute does that when a dataset
                // is on the chart.
                byte[] availbles = _model.GetSelectedDataSetAvailableChannelds();
                for (int i = 0; i < channelCount; i++)
                {
                    _channelAvailable[i] = availbles[i] == 1;
                }

                string sensorTypeStr = GetSensorTypeStr(
                    _model.GetSensConfigCurrentDataSet());

                for (int i = 0; i < channelCount; i++)
                {
                    var series = new XyDataSeries<DateTime, double>()
                    { SeriesName = string.Format("{0} {1}", sensorTypeStr, (i + 1)) };
                    var seriesF = new XyDataSeries<DateTime, double>()
                    { SeriesName = string.Format("{0} {1}", sensorTypeStr, (i + 1)) };
                    var seriesK = new XyDataSeries<DateTime, double>()
                    { SeriesName = string.Format("{0} {1}", sensorTypeStr, (i + 1)) };
                    _dataSeries.Add(series);
                    _dataSeriesF.Add(seriesF);
                    _dataSeriesK.Add(seriesK);

                    if (_channelAvailable[i])
                    {
                        var fastlineRederable = new FastLineRenderableSeries
                        {
                            YAxisId = "1",
                            StrokeThickness = 2,
                            SeriesColor = _colors[i],
                        };

                        switch (temperatureUnitService.CurrentUnit)
                        {
                            case DegreeUnit.Celsius:
                                fastlineRederable.DataSeries = series;
                                break;
                            case DegreeUnit.Fahrenheit:
                                fastlineRederable.DataSeries = seriesF;
                                break;
                            case DegreeUnit.Kelvin:
                                fastlineRederable.DataSeries = seriesK;
                                break;
                        }

                        RenderableSeries.Add(fastlineRederable);
                    }
                }

                _lodingDataCancellationTokenSource = new CancellationTokenSource();
                _loadingDataTask = Task.Run(() =>
                {
                    try
                    {
                        DateTime startTime = _model.GetCurrentDataSetStartTime();
                        DateTime timeStamp = startTime;

                        // Set from the background task; the title shows the dataset's name and
                        // start time.
                        ChartContentDiscription = string.Format("{0} {1}", _model.GetNameCurrentDataSet(), timeStamp);

                        // Column 1 sits at the start time and column N at (N − 1) intervals later.
                        // Example: a 2 s interval with 51 columns gives a span of 100 s.
                        _visibleRangeLimit = new DateRange(timeStamp, timeStamp.AddSeconds(interval.TotalSeconds * (ColumnCount - 1)));

                        //设定显示更改的可见范围
                        _visibleRange = new DateRange(timeStamp, timeStamp.AddSeconds(interval.TotalSeconds * (ColumnCount - 1)));
                        OnPropertyChanged(nameof(VisibleRange));

                        double[] columnValues = new double[Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength];
                        List<double>[] celsiusBatches = new List<double>[Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength];
                        for (int i = 0; i < Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength; i++)
                        {
                            celsiusBatches[i] = new List<double>();
                        }

                        List<double>[] fahrenheitBatches = new List<double>[Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength];
                        for (int i = 0; i < Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength; i++)
                        {
                            fahrenheitBatches[i] = new List<double>();
                        }

                        List<double>[] kelvinBatches = new List<double>[Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength];
                        for (int i = 0; i < Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength; i++)
                        {
                            kelvinBatches[i] = new List<double>();
                        }

                        List<DateTime> batchTimes = new List<DateTime>();
                        for (int index = 1; index <= ColumnCount; index++)
                        {
                            // Checked per column and per channel, so a cancel takes effect within
                            // one value.
                            _lodingDataCancellationTokenSource.Token.ThrowIfCancellationRequested();

                            _model.GetValuesOfSelectedDataSetByColumnId(index, columnValues);

                            batchTimes.Add(timeStamp);

                            for (int j = 0; j < Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength; j++)
                            {
                                _lodingDataCancellationTokenSource.Token.ThrowIfCancellationRequested();

                                // A NaN value adds nothing to any batch for that channel.
                                if (!double.IsNaN(columnValues[j]))
                                {
                                    // A value equal to the constant checked for the current unit
                                    // is stored as NaN in all three units.
                                    if ((temperatureUnitService.CurrentUnit == DegreeUnit.Celsius
                                        && columnValues[j] == -999) ||
                                        ((temperatureUnitService.CurrentUnit == DegreeUnit.Fahrenheit
                                        && columnValues[j] == -1766.2) || (temperatureUnitService.CurrentUnit == DegreeUnit.Kelvin
                                        && columnValues[j] == -725.85)))
                                    {
                                        celsiusBatches[j].Add(double.NaN);
                                        fahrenheitBatches[j].Add(double.NaN);
                                        kelvinBatches[j].Add(double.NaN);
                                    }
                                    else
                                    {
                                        // The value is kept as read in its own unit and converted
                                        // to the other two. All three are rounded to three
                                        // decimals.
                                        switch (temperatureUnitService.CurrentUnit)
                                        {
                                            case DegreeUnit.Celsius:
                                                celsiusBatches[j].Add(Math.Round(columnValues[j], 3));
                                                fahrenheitBatches[j].Add(Math.Round(TemperatureUnitService
                                                    .GetFahrenheitFromCelsius(columnValues[j]), 3));
                                                kelvinBatches[j].Add(Math.Round(TemperatureUnitService
                                                    .GetKelvinFromCelsius(columnValues[j]), 3));
                                                break;
                                            case DegreeUnit.Fahrenheit:
                                                celsiusBatches[j].Add(Math.Round(TemperatureUnitService
                                                    .GetCelsiusFromFahrenheit(columnValues[j]), 3));
                                                fahrenheitBatches[j].Add(Math.Round(columnValues[j], 3));
                                                kelvinBatches[j].Add(Math.Round(TemperatureUnitService
                                                    .GetKelvinFromFahrenheit(columnValues[j]), 3));
                                                break;
                                            case DegreeUnit.Kelvin:
                                                celsiusBatches[j].Add(Math.Round(TemperatureUnitService.
                                                    GetCelsiusFromKelvin(columnValues[j]), 3));
                                                fahrenheitBatches[j].Add(Math.Round(TemperatureUnitService
                                                    .GetFahrenheitFromKelvin(columnValues[j]), 3));
                                                kelvinBatches[j].Add(Math.Round(columnValues[j], 3));
                                                break;
                                            default:
                                                break;
                                        }
                                    }

                                    // Points are pushed to the chart in batches of 100 rather than
                                    // one by one. batchTimes is cleared at the same 100-column
                                    // boundary, so a batch's times and values line up for each
                                    // channel.
                                    if (celsiusBatches[j].Count == 100)
                                    {
                                        _dataSeries[j].Append(batchTimes, celsiusBatches[j]);
                                        _dataSeriesF[j].Append(batchTimes, fahrenheitBatches[j]);
                                        _dataSeriesK[j].Append(batchTimes, kelvinBatches[j]);

                                        celsiusBatches[j].Clear();
                                        fahrenheitBatches[j].Clear();
                                        kelvinBatches[j].Clear();
                                    }
                                }
                            }

                            // Cleared at the same 100-column boundary where each channel's full
                            // batch is appended above.
                            if (batchTimes.Count == 100)
                            {
                                batchTimes.Clear();
                            }

                            // Timestamps advance by exactly one logging interval per column, not
                            // by device time.
                            timeStamp += interval;
                        }

                        // Appends the leftover points of each channel with the leftover times.
                        // Example: 250 columns give two batches of 100 during the loop and 50
                        // here.
                        for (int j = 0; j < Thorlabs.TLUP_32.Interop.TLUP.MaxChannelListLength; j++)
                        {
                            if (celsiusBatches[j].Count != 0)
                            {
                                _dataSeries[j].Append(batchTimes, celsiusBatches[j]);
                                _dataSeriesF[j].Append(batchTimes, fahrenheitBatches[j]);
                                _dataSeriesK[j].Append(batchTimes, kelvinBatches[j]);

                                celsiusBatches[j].Clear();
                                fahrenheitBatches[j].Clear();
                                kelvinBatches[j].Clear();
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                }, _lodingDataCancellationTokenSource.Token);
                // Any exception from the task other than a cancel is rethrown here and handled by
                // the catch below.
                await _loadingDataTask;

                // Also reached after a cancel, because the task swallows
                // OperationCanceledException, so a partly loaded dataset still counts as loaded.
                _isDataLoadedFromDevice = true;
            }
            catch (Exception exception)
            {
                StopTask();
                MessageBox.Show(localizationService.GetLocalizationString(UpTempLocalizationKey.LoadDataFailed),
                                localizationService.GetLocalizationString(UpTempLocalizationKey.Error));
                logger.Error(exception, "Load data to chart failed");
            }
            finally
            {
                _updateChartSemaphore.Release();
                // Reselects the newest dataset, which the logging reads in Timer_Elapsed and the
                // monitor use.
                _model.SetSelectedData(DataSetCount);
                IsLoadingData = false;
                StartLoggingMonitor();
            }

            // Runs after both a successful load and a caught failure; the too-short path hides the
            // icon itself before returning.
            IsOffsetsWarnIconShowed = false;
        }

        /// <summary>
        /// Needs a selected dataset and no load in progress.
        /// </summary>
        private bool LoadToChartCommandCanExecute()
        {
            return (_selectedDataSetId >= 0 && _isLoadingData == false);
        }

        public DelegateCommand ClearDataSetsCommand { get; private set; }

        /// <summary>
        /// Asks for confirmation, then clears the datasets on the device on a thread-pool task,
        /// with the command disabled meanwhile. Whether or not clearing succeeds, the logging data
        /// is then read again from the device.
        /// </summary>
        private async void ClearDataSetsCommandExecute()
        {
            if (MessageBox.Show(localizationService.GetLocalizationString(UpTempLocalizationKey.ClearDataWarning),
                localizationService.GetLocalizationString(UpTempLocalizationKey.Warning), MessageBoxButton.OKCancel)
                == MessageBoxResult.OK)
            {
                _isClearingData = true;
                this.ClearDataSetsCommand.RaiseCanExecuteChanged();
                try
                {
                    await Task.Run(() => _model.ClearDataSets());
                    DataSets.Clear();
                    DataSetCount = 0;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(localizationService.GetLocalizationString(UpTempLocalizationKey.ClearDataFailed),
                                localizationService.GetLocalizationString(UpTempLocalizationKey.Error));
                    logger.Error(exception, "Clear data sets failed");
                }
                finally
                {
                    try
                    {
                        InitLoggingData();
                    }
                    catch (Exception exception)
                    {
                        logger.Error(exception, "Init logging data failed");
                    }

                    _isClearingData = false;
                    this.ClearDataSetsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Disabled while there is nothing to clear, or while a load, a clear or device logging is
        /// in progress.
        /// </summary>
        private bool ClearDataSetsCommandCanExecute()
        {
            return (DataSets.Count > 0
                && _isLoadingData == false && _isClearingData == false && _isLogging == false);
        }

        private bool _isClearingData;
        #endregion

        #region LoggingCore
        public DelegateCommand SwitchLogTooggleCommand { get; private set; }
        private ushort _dataSetCount;
        private string _chartContentDiscription;

        /// <summary>
        /// The monitor sets this from a background thread, so the CanExecuteChanged calls are
        /// marshalled to the UI thread.
        /// </summary>
        public bool IsLogging
        {
            get
            {
                return _isLogging;
            }

            set
            {
                SetProperty(ref _isLogging, value);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.ConfigureCommand?.RaiseCanExecuteChanged();
                    this.ClearDataSetsCommand?.RaiseCanExecuteChanged();
                });
            }
        }
        private bool _isLogging;

        public ICommand SaveCommand { get; private set; }

        /// <summary>
        /// Starts logging after SetTime, or stops it. The monitor picks up the new state within
        /// about 500 ms and refreshes the dataset list.
        /// </summary>
        private void SwitchLogToggleCommandExecute()
        {
            try
            {
                if (!_isLogging)
                {
                    _model.SetTime();
                    _model.StartLogging();
                }
                else
                {
                    _model.StopLogging();
                }
            }
            catch (Exception exception)
            {
                StopTask();
                MessageBox.Show(localizationService.GetLocalizationString(UpTempLocalizationKey.StartLogFailed),
                    localizationService.GetLocalizationString(UpTempLocalizationKey.Error));

                logger.Error(exception, "Start logging failed");
            }
        }

        /// <summary>
        /// Disabled while a dataset is loading.
        /// </summary>
        private bool SwitchLogToggleCommandCanExecute()
        {
            return _isLoadingData == false;
        }
        #endregion

        #region LoggingMonitor
        /// <summary>
        /// Copies the newest dataset's column count from the device; DataSetCount must be at least
        /// 1.
        /// </summary>
        private void UpdateCurrentLoggingData()
        {
            DataSets[DataSetCount - 1].Count =
                _model.GetSelectedDataSetColumn();
        }

        /// <summary>
        /// Fetches the dataset list on the calling thread and replaces DataSets on the UI thread.
        /// On failure it stops polling, shows a dialog only when asked to, logs the error and
        /// returns false so the monitor can retry.
        /// </summary>
        private bool UpdateLoggingDataList(bool ShowMsgBox = true)
        {
            try
            {
                List<DataSet> tempDataSets = _model.GetDataSets();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DataSets.Clear();
                    foreach (DataSet item in tempDataSets)
                    {
                        DataSets.Add(item);
                    }

                    DataSetCount = (ushort)tempDataSets.Count;
                    this.ClearDataSetsCommand.RaiseCanExecuteChanged();
                });

                return true;
            }
            catch (Exception exception)
            {
                StopTask();
                if (ShowMsgBox)
                {
                    Application.Current.Dispatcher.Invoke(new Func<MessageBoxResult>(() =>
                    {
                        return MessageBox.Show(localizationService.GetLocalizationString(UpTempLocalizationKey.UpdateLogDataListFailed),
                        localizationService.GetLocalizationString(UpTempLocalizationKey.Error));
                    }));
                }
                logger.Error(exception, "update logging data list failed");
                return false;
            }
        }
        #endregion
        #endregion

        #region Measurement
        /// <summary>
        /// Sensor type label used for series names and passed to the log service.
        /// </summary>
        private string _sensorTypeStr;
        private int _availableChannelCount;
        private const int MIN_VALID_COLUMN_COUNT = 2;
        /// <summary>
        /// Null until the first drawn sample. It marks the left edge of the live window.
        /// </summary>
        private DateTime? _startTime = null;
        /// <summary>
        /// Index of the first DataCollection entry that GroupTask_Task has not yet drawn.
        /// </summary>
        private int _indexOfDataInChart = 0;
        /// <summary>
        /// Last dataset column read while logging; null means the next logged tick starts over.
        /// </summary>
        private uint? _startIndexInDataSet;
        private DateTime _startTimeInDataSet;
        private int _intervalInDataSetInSec;
        /// <summary>
        /// Set while a ShowOneMessage box is open.
        /// </summary>
        private bool _messageShowed = false;
        #endregion

        #region Option Property
        /// <summary>
        /// Recomputed on each read. The language and unit handlers raise its change.
        /// </summary>
        public string YAxisTitle
        {
            get
            {
                return localizationService.GetLocalizationString(UpTempLocalizationKey.Temperature)
                            + " [" + temperatureUnitService.CurrentUnit.GetSymbol() + "]";
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return _model.FirmwareVersion;
            }
        }

        public string ComPort
        {
            get
            {
                return _model.COMPort;
            }
        }

        public string UUID
        {
            get
            {
                return _model.SerialNumber;
            }
        }

        /// <summary>
        /// True while polling is meant to run; SwitchToggleCommandExecute reads it.
        /// </summary>
        public bool DeviceOpened
        {
            get { return _deviceOpened; }
            set
            {
                SetProperty(ref _deviceOpened, value);
            }
        }

        /// <summary>
        /// Moves an edge back to the data limit only when the new range overlaps the limit.
        /// Example: limit 12:00–12:01 and value 11:59–12:00:30 give 12:00–12:00:30, while a range
        /// wholly before 12:00 is kept. In live mode the range width becomes the window length, a
        /// right edge before the newest data pauses the chart job, and reaching the newest data
        /// resumes it.
        /// </summary>
        public DateRange VisibleRange
        {
            get { return _visibleRange; }
            set
            {
                if (value.Min < _visibleRangeLimit.Min && _visibleRangeLimit.Min < value.Max)
                {
                    value.Min = _visibleRangeLimit.Min;
                }

                if (value.Max > _visibleRangeLimit.Max && _visibleRangeLimit.Max > value.Min)
                {
                    value.Max = _visibleRangeLimit.Max;
                }

                SetProperty(ref _visibleRange, value);

                if (_isDataLoadedFromDevice == false)
                {
                    MainChartDuration = _visibleRange.Max - _visibleRange.Min;

                    if (_manualStop)
                    {
                        return;
                    }

                    if (_visibleRange.Max.LessThan(_visibleRangeLimit.Max))
                    {
                        _groupTask.Pause();
                    }
                    else
                    {
                        _groupTask.Resume();
                    }
                }
            }
        }

        /// <summary>
        /// Smallest range the view may zoom to, one timer period.
        /// </summary>
        public TimeSpan ZoomConstrain
        {
            get { return _zoomConstrain; }
            set { SetProperty(ref _zoomConstrain, value); }
        }

        /// <summary>
        /// Chart title: the live-data text, or a loaded dataset's name and start time.
        /// </summary>
        public string ChartContentDiscription
        {
            get { return _chartContentDiscription; }
            set { SetProperty(ref _chartContentDiscription, value); }
        }

        /// <summary>
        /// Exposed so the view can bind to the log of drawn points.
        /// </summary>
        public LogService LogService
        {
            get { return _logService; }
            set { SetProperty(ref _logService, value); }
        }
        #endregion
    }
}
