namespace Thorlabs.TLUP_32.Interop
{
    /// <summary>
    /// Which value of a setting a getter reads: the set value, its limits or its default.
    /// </summary>
    public enum TLUP_ATTR : short
    {
        SetPoint = 0,
        Minima = 1,
        Maxima = 2,
        Default = 3
    }

    public enum TLUP_SAVE_TO_NVMEM : short
    {
        All                 = 0,
        LED_OperatingMode   = 1,
        LED_Current         = 2,
        TEC_Setup           = 3,
        TEMP_ChannelList    = 4,
        TEMP_Configuration  = 5
    }

    /// <summary>
    /// Carries both the driver header's names and the 64-bit wrapper's names, with equal values.
    /// </summary>
    public enum TLUP_TEMP_SOURCE : ushort
    {
        Sens_8TH = 0,
        Sens_8TC = 1,
        Sens_4RTD = 2,
        TLUP_TS_THERMISTOR = Sens_8TH,
        TLUP_TS_THERMOCOUPLE = Sens_8TC,
        TLUP_TS_RTD = Sens_4RTD
    }

    public enum TLUP_TEMP_RTD_TYPE : ushort
    {
        Type_PT100 = 1,
        Type_PT200 = 2,
        Type_PT500 = 3,
        Type_PT1000 = 4
    }

    public enum TLUP_TEMP_RTD_CURVE : ushort
    {
        Curve_Europe = 1,
        Curve_America = 2,
        Curve_Japan = 3,
        Curve_ITS90 = 4
    }

    public enum TLUP_TEMP_TC_TYPE : ushort
    {
        Type_J = 1,
        Type_K = 2,
        Type_E = 3,
        Type_N = 4,
        Type_R = 5,
        Type_S = 6,
        Type_T = 7,
        Type_B = 8
    }

    /// <summary>
    /// Carries both the driver header's names and the 64-bit wrapper's names, with equal values.
    /// </summary>
    public enum TLUP_TEMP_UNIT : ushort
    {
        Kelvin = 0,
        Celsius = 1,
        Fahrenheit = 2,
        TLUP_TU_KELVIN = Kelvin,
        TLUP_TU_CELSIUS = Celsius,
        TLUP_TU_FAHRENHEIT = Fahrenheit
    }

    public enum TLUP_TEMP_MEAS_STATE : ushort
    {
        Idle = 0,
        Meas = 1,
        Log  = 2
    }

    public enum TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE : ushort
    {
        Range_250NA = 0,
        Range_500NA = 1,
        Range_1UA = 2,
        Range_5UA = 3,
        Range_10UA = 4,
        Range_25UA = 5,
        Range_50UA = 6,
        Range_100UA = 7,
        Range_Unknown = 8
    }

    public enum TLUP_TEMP_DATA_DELETE : ushort
    {
        Last = 0,
        All = 1
    }
}