/*
 * Ties the upTEMP plug-in's localization keys to a single service. UpTempLocalizationService
 * builds its only instance in its static constructor and at once hands it to LocalizationUpTemp
 * through ResiterService. LocalizationUpTemp therefore has a service only once
 * UpTempLocalizationService has been touched, for instance by GetInstance. LocalString, built with
 * or without a key, passes that same instance to its base.
 */
using MelleVex.Share.Localization;

namespace melleVex.UpTemp.Localization
{
    /// <summary>
    /// Keys for the upTEMP plug-in's localized strings.
    /// </summary>
    public enum UpTempLocalizationKey
    {
        AppendChartDataFailed,
        BackOnline,
        ClearDataFailed,
        ClearDataWarning,
        DataTooShort,
        Error,
        GetLogIntervalFailed,
        GetLogNameFailed,
        GoWrong,
        LiveData,
        LoadConfigFailed,
        LoadDataFailed,
        QueryAfterCofigFailed,
        QueryAfterLoadConfigFailed,
        QueryAfterOpenDeviceFailed,
        QueryFailed,
        SaveFileFailed,
        SaveToDeviceFailed,
        SetLogIntervalFailed,
        SetLogNameFailed,
        SetTemperatureUnitFailed,
        StartLogFailed,
        Temperature,
        UpdateLogDataListFailed,
        Warning,

        Measure,
        Clear,
        SaveFile,
        Configure,
        Table,
        ChannelLog,
        Logging,
        LoggingInterval,
        LoggingName,
        LogToDevice,
        SaveToDevice,
        DataSets,
        LoadToChart,
        CancelLoading,
        ClearDataSets,
        Port,
        FirmwareVersion,
        SerialNumber,
        SaveConfig,
        LoadConfig,
        Configuration,
        SensorType,
        Channel,
        Measured,
        Offset,
        ThermistorRange,
        Thermistor,
        SteinhartHart,
        R0PlusBeta,
        ThermocoupleType,
        RtdType,
        RtdCurve,
        OK,
        Cancel,
        ApplyConfigFailed,
        UserDefined,
    }

    public class LocalizationUpTemp : LocalizationClassTemplate<UpTempLocalizationKey>
    {
        /// <summary>
        /// Sets the service used by LocalizationUpTemp; UpTempLocalizationService's static
        /// constructor calls this.
        /// </summary>
        public static void ResiterService(ILocalizationService service)
        {
            // Replaces any service set before, and the static constructor below is the caller
            // shown here.
            _service = service;
        }
    }

    public class LocalString : LocalizationExtensionTemplate<UpTempLocalizationKey>
    {
        /// <summary>
        /// Kind stays at the base's default until something sets it later.
        /// </summary>
        public LocalString() : base(UpTempLocalizationService.GetInstance())
        {
        }

        public LocalString(UpTempLocalizationKey kind) : base(UpTempLocalizationService.GetInstance())
        {
            base.Kind = kind;
        }
    }

    public class UpTempLocalizationService : LocalizationServiceTemplate<UpTempLocalizationKey>
    {
        private static UpTempLocalizationService _instance;

        /// <summary>
        /// The constructor is private, so the static constructor's instance is the only one, and
        /// "UpTemp" is passed to the base.
        /// </summary>
        private UpTempLocalizationService() : base("UpTemp")
        {
        }

        static UpTempLocalizationService()
        {
            // The instance must exist before registration, else null would be handed to
            // LocalizationUpTemp.
            _instance = new UpTempLocalizationService();
            LocalizationUpTemp.ResiterService(_instance);
        }

        public static UpTempLocalizationService GetInstance()
        {
            // The first access runs the static constructor, so the returned instance is already
            // registered.
            return _instance;
        }
    }
}
