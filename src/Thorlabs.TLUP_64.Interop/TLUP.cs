/*
 * Declares the enumerations for status codes, attribute selectors, operating-mode fields and
 * temperature, LED and TEC settings. Each member has a fixed numeric value and each enum an
 * explicit underlying type, so the numbers, not the names, carry the meaning. Nothing here holds
 * state or logic; other code converts raw integers to and from these types by casting.
 */
using System;

namespace Thorlabs.TLUP_64.Interop
{
    /// <summary>
    /// Every error member is a hex literal above int.MaxValue, so it needs unchecked((int)...) to
    /// compile and ends up negative. Success is 0 and the three warnings are positive, so among the
    /// named members a negative value means an error. An integer that is not listed still casts
    /// without failing, but ToString then returns the number rather than a name.
    /// </summary>
    public enum TLUP_RETURN_CODES
    {
        InstrErrorNotSuppIntf = unchecked((int)0xBFFC0901),
        InstrErrorParameter1OutOfRange = unchecked((int)0xBFFC0902),
        InstrErrorParameter2OutOfRange = unchecked((int)0xBFFC0903),
        InstrErrorParameter3OutOfRange = unchecked((int)0xBFFC0904),
        InstrErrorParameter4OutOfRange = unchecked((int)0xBFFC0905),
        InstrErrorUnexpectedCommandEnd = unchecked((int)0xBFFC0906),
        InstrErrorNeedServiceMode = unchecked((int)0xBFFC0907),
        InstrErrorNotServiceMode = unchecked((int)0xBFFC0908),
        InstrErrorAdjustmentCalculation = unchecked((int)0xBFFC0909),
        InstrErrorAdjustmentInvalid = unchecked((int)0xBFFC090A),
        InstrErrorParameterParsing = unchecked((int)0xBFFC090B),

        InstrErrorHAL = unchecked((int)0xBFFC090F),
        InstrErrorHALisBusy = unchecked((int)0xBFFC0910),
        InstrErrorHALtimeout = unchecked((int)0xBFFC0911),
        InstrErrorStringConversion = unchecked((int)0xBFFC0912),
        InstrErrorUSBlib = unchecked((int)0xBFFC0913),
        InstrErrorAuthenticationNeeded = unchecked((int)0xBFFC0914),
        InstrErrorAuthenticationFailed = unchecked((int)0xBFFC0915),
        InstrErrorDateTimeUnset = unchecked((int)0xBFFC0916),
        InstrErrorRTOS = unchecked((int)0xBFFC0917),

        InstrErrorTempMeasInval = unchecked((int)0xBFFC091E),
        InstrErrorTempMeasHardFault = unchecked((int)0xBFFC091F),
        InstrErrorTempMeasADCHardFault = unchecked((int)0xBFFC0920),
        InstrErrorTempMeasColdJunctionHardFault = unchecked((int)0xBFFC0921),
        InstrErrorTempMeasDoldJunctionSoftFault = unchecked((int)0xBFFC0922),
        InstrErrorTempMeasOutsideLimit = unchecked((int)0xBFFC0923),
        InstrErrorTempMeasADCSoftFault = unchecked((int)0xBFFC0924),

        InstrErrorTempNVMBoot = unchecked((int)0xBFFC0928),
        InstrErrorTempNVMUninitialized = unchecked((int)0xBFFC0929),
        InstrErrorTempNVMChecksum = unchecked((int)0xBFFC092A),

        InstrErrorTempDACRange = unchecked((int)0xBFFC0932),
        InstrErrorTempADCRange = unchecked((int)0xBFFC0933),

        InstrErrorTempBufferOverflow = unchecked((int)0xBFFC093C),
        InstrErrorTempBufferUnderflow = unchecked((int)0xBFFC093D),
        InstrErrorTempCommandBufferOverflow = unchecked((int)0xBFFC093E),
        InstrErrorTempNotInIdleState = unchecked((int)0xBFFC0941),

        InstrErrorTempFlashCorrupt = unchecked((int)0xBFFC0946),
        InstrErrorTempFlashFull = unchecked((int)0xBFFC0947),
        InstrErrorTempFlashOrphanedDataSet = unchecked((int)0xBFFC0948),
        InstrErrorTempFlashOpenedDataSets = unchecked((int)0xBFFC0949),
        InstrErrorTempFlashUninitializedDataSet = unchecked((int)0xBFFC094A),
        InstrErrorTempFlashNoDataSet = unchecked((int)0xBFFC094B),
        InstrErrorTempFlashMissingDataSet = unchecked((int)0xBFFC094C),
        InstrErrorTempFlashSectFull = unchecked((int)0xBFFC094D),
        InstrErrorTempFlashDataSetAmount = unchecked((int)0xBFFC094E),

        InstrErrorRange = unchecked((int)0xBFFC0950),

        InstrErrorAdjustment = unchecked((int)0xBFFC095A),

        InstrErrorSetup = unchecked((int)0xBFFC0964),

        InstrErrorLEDTimeout = unchecked((int)0xBFFC096F),
        InstrErrorLEDnoLED = unchecked((int)0xBFFC0970),

        Success = unchecked((int)0),

        InstrWarnOverflow = unchecked((int)0x3FFC0901),
        InstrWarnUnderrun = unchecked((int)0x3FFC0902),
        InstrWarnNaN = unchecked((int)0x3FFC0903)
    }


    /// <summary>
    /// Stored as short; SetPoint is 0, so an uninitialised TLUP_ATTR field selects SetPoint rather
    /// than Default.
    /// </summary>
    public enum TLUP_ATTR : short
    {
        SetPoint = 0,
        Minima = 1,
        Maxima = 2,
        Default = 3
    }



    /// <summary>
    /// The numbering differs from TLUP_LED_CURRENT_SOURCE. Here 0 is unspecified and 1 is poti,
    /// while there 0 is Poti and 1 is Device, so converting one to the other by numeric cast maps
    /// poti to Device.
    /// </summary>
    public enum TLUP_OPERATING_MODE_isrc : byte
    {
        unspecified = 0,
        poti = 1,
        remote = 2,
        fix = 3
    }


    public enum TLUP_OPERATING_MODE_auth : byte
    {
        none = 0,
        calibration = 1,
        adjustment = 2,
        device = 3
    }


    public enum TLUP_OPERATING_MODE_opMode : byte
    {
        opMode_UNSPECIFIED = 0,
        opMode_PON = 1,
        opMode_NoLED_NoVcc = 2,
        opMode_NoLED_VccOK = 3,
        opMode_CON_NoVcc = 4,
        opMode_CON_VccOK = 5,
        opMode_LED_NoVcc = 6,
        opMode_LED_OFF = 7,
        opMode_ON_POTI = 8,
        opMode_ON_REM = 9,
        opMode_ON_NVMEM = 10,
        opMode_Service = 11,
        opMode_ON_Probe = 12
    }


    /// <summary>
    /// Members run from 0 through 22 and then jump to end_mark at 31. Casting any number from 23 to
    /// 30 gives a value with no name, for which Enum.IsDefined returns false.
    /// </summary>
    public enum TLUP_OPERATING_MODE_mapping : byte
    {
        run = 0,
        ena = 1,
        owb_det = 2,
        owb_ok = 3,
        vcc_err = 4,
        e_vcc_err = 5,
        otp = 6,
        e_otp = 7,
        LED_err = 8,
        open = 9,
        non_thor_LED = 10,
        recon = 11,
        pon = 12,
        start_err = 13,
        LED_present = 14,
        e_poti = 15,
        buck = 16,
        no_LED = 17,
        isrc = 18,
        opMode = 19,
        service = 20,
        auth = 21,
        reserved = 22,
        end_mark = 31
    }

    /// <summary>
    /// All is 0, so a default-initialised value of this type selects All rather than a single item.
    /// </summary>
    public enum TLUP_SAVE_TO_NVMEM : short
    {
        All                 = 0,
        LED_OperatingMode   = 1,
        LED_Current         = 2,
        TEC_Setup           = 3,
        TEMP_ChannelList    = 4,
        TEMP_Configuration  = 5
    }

    public enum TLUP_LINE_FREQ_REJECTION : ushort
    {
        RejectAll = 0,
        Reject50 = 1,
        Reject60 = 2
    }

    /// <summary>
    /// Stored as ushort, while TLUP_OPERATING_MODE_isrc is a byte, so the two also differ in width.
    /// </summary>
    public enum TLUP_LED_CURRENT_SOURCE : ushort
    {
        Poti = 0,
        Device = 1,
        Remote = 2
    }

    /// <summary>
    /// Members are distinct bits and can be combined with |. For example, T_Range |
    /// Reverse_Connected is 0x05, and (mask &amp; I_TEC) != 0 tests one flag. None is 0, so
    /// HasFlag(None) is always true.
    /// </summary>
    [Flags]
    public enum TLUP_TEC_SAFETY_MASK_FLAGS : uint
    {
        None = 0x00,
        T_Range = 0x01,
        I_TEC = 0x02,
        Reverse_Connected = 0x04
    }
    
    public enum TLUP_TEMP_SOURCE : ushort
    {
        Sens_8TH = 0,
        Sens_8TC = 1,
        Sens_4RTD = 2
    }

    /// <summary>
    /// Numbering starts at 1, so default(TLUP_TEMP_RTD_TYPE), which is 0, matches no member. The
    /// same holds for TLUP_TEMP_RTD_CURVE and TLUP_TEMP_TC_TYPE below.
    /// </summary>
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

    public enum TLUP_TEMP_UNIT : ushort
    {
        Kelvin = 0,
        Celsius = 1,
        Fahrenheit = 2
    }

    /// <summary>
    /// Idle is 0 here and in TLUP_TEMP_DATA_AQUISITION_STATE, so a new field of either type starts
    /// as Idle; Log, at 2, exists only in this enum.
    /// </summary>
    public enum TLUP_TEMP_MEAS_STATE : ushort
    {
        Idle = 0,
        Meas = 1,
        Log  = 2
    }

    public enum TLUP_TEMP_DATA_AQUISITION_STATE : ushort
    {
        Idle = 0,
        Running = 1
    }

    /// <summary>
    /// Range_Unknown, at 8, follows the eight current ranges 0 to 7. Because the type is unsigned,
    /// value &lt; Range_Unknown accepts exactly the named ranges.
    /// </summary>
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

    /// <summary>
    /// Last is 0, so a default-initialised value selects Last, not All.
    /// </summary>
    public enum TLUP_TEMP_DATA_DELETE : ushort
    {
        Last = 0,
        All = 1
    }
}
