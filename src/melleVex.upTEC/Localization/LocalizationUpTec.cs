/*
 * Defines the keys of the upTEC strings and binds them to a single localization service.
 * UpTecLocalizationService's static constructor creates the only instance and registers it with
 * LocalizationUpTec. Any first use of the service type, such as GetInstance or constructing a
 * LocalString, therefore also sets LocalizationUpTec's service. Both LocalString constructors pass
 * that same instance to their base.
 */
using MelleVex.Share.Localization;

namespace melleVex.upTEC.Localization
{
    /// <summary>
    /// Keys for the upTEC plug-in's localized strings.
    /// </summary>
    public enum UpTecLocalizationKey
    {
        AppendDataFailed,
        Cooling,
        Current,
        Error,
        GetCriticalGainDurationAfterSetFailed,
        GetCurrentLimitAfterSetFailed,
        GetPIDParaAfterSetFailed,
        GetPolarityAfterSetFailed,
        GetSetTempAfterSetFailed,
        GetTempWindowAfterSetFailed,
        GetTimeDelayAfterSetFailed,
        GetVoltageLimitAfterSetFailed,
        Heating,
        InitDataAfterOpenFailed,
        LoadConfigFailed,
        QueryDataFailed,
        SaveToDeviceFailed,
        SetCriticalGainDurationFailed,
        SetCurrentLimitFailed,
        SetPIDParaFailed,
        SetPolarityFailed,
        SetSetTempFailed,
        SetTempUnitFailed,
        SetTempWindowFailed,
        SetTimeDelayFailed,
        SetVoltageLimitFailed,
        Temperature,
        TemperatureDeviation,
        Time,
        UpdateTempRangeFailed,

        Voltage,
        Power,
        Port,
        FirmwareVersion,
        SerialNumber,
        SetTemperature,
        CurrentLimit,
        VoltageLimit,
        Polarity,
        TempWindow,
        TimeDelay,
        PShare,
        IShare,
        DShare,
        CycleTime,
        Gain,
        PeriodDuration,
        Measure,
        Clear,
        SaveFile,
        SaveToDevice,
    }

    public class LocalizationUpTec : LocalizationClassTemplate<UpTecLocalizationKey>
    {
        /// <summary>
        /// Sets the service used by LocalizationUpTec; UpTecLocalizationService's static
        /// constructor calls this.
        /// </summary>
        public static void ResiterService(ILocalizationService service)
        {
            _service = service;
        }
    }

    public class LocalString : LocalizationExtensionTemplate<UpTecLocalizationKey>
    {
        public LocalString() : base(UpTecLocalizationService.GetInstance())
        {
        }

        public LocalString(UpTecLocalizationKey kind) : base(UpTecLocalizationService.GetInstance())
        {
            // Kind is assigned only after the base constructor has received the service.
            base.Kind = kind;
        }
    }

    public class UpTecLocalizationService : LocalizationServiceTemplate<UpTecLocalizationKey>
    {
        private static UpTecLocalizationService _instance;

        /// <summary>
        /// The private constructor leaves the static constructor as the only place an instance is
        /// made; "UpTEC" goes to the base.
        /// </summary>
        private UpTecLocalizationService() : base("UpTEC")
        {
        }

        static UpTecLocalizationService()
        {
            _instance = new UpTecLocalizationService();
            LocalizationUpTec.ResiterService(_instance);
        }

        public static UpTecLocalizationService GetInstance()
        {
            // Every call returns the same instance.
            return _instance;
        }
    }
}
