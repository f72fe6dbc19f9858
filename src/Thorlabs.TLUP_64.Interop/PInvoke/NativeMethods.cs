/*
 * Declares the managed entry points into the native TLUP_64.dll library, plus a shared path that
 * turns error statuses into exceptions. Every import uses the stdcall convention and returns an
 * int status. A caller gets a raw handle from init, wraps it in a HandleRef and passes that
 * HandleRef to the other calls. Text comes back through StringBuilder buffers the caller sizes in
 * advance, and other outputs come back through out values or arrays the caller allocates, sized by
 * the constants at the top of the class. After a call, the status can go to TestForError: while
 * the shared throwErrorsAsException flag is set, a negative status becomes an ExternalException
 * whose text is looked up through error_message.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Thorlabs.TLUP_64.Interop.PInvoke
{
    /// <summary>
    /// Has only static members. Its one piece of mutable state is the flag below, which is shared
    /// across the whole process.
    /// </summary>
    internal sealed class NativeMethods
    {
        /// <summary>
        /// TestForError reads this on every check. While it is true, a negative status throws;
        /// while it is false, the status is only returned and the caller must inspect it. It is a
        /// public static field with no synchronization, so a change made by one caller takes effect
        /// for every other caller at once.
        /// </summary>
        public static bool throwErrorsAsException = true;
        /// <summary>
        /// Every DllImport below uses this one library name. The runtime resolves the library on
        /// the first call to an import, not when this class loads, so a missing file shows up as
        /// DllNotFoundException at first use.
        /// </summary>
        private const string nativeLibrary = "TLUP_64.dll";
        /// <summary>
        /// None of the string imports passes a buffer length, so each StringBuilder's capacity must
        /// be at least as large as the text the native side writes into it. Most SizeConst values
        /// below are written as the literals 8 and 256 rather than these constants, so editing a
        /// constant here does not change those attributes.
        /// </summary>
        public const int bufferSize = 256;
        public const int calibrationMessageLength = 256;
        /// <summary>
        /// ThrowError uses this as the capacity of its error-text buffer. It is also the SizeConst
        /// of both range arrays in getTemperatureRangesSHH.
        /// </summary>
        public const int stringLength = 512;
        public const int stringLengthDataSetName = 80;
        /// <summary>
        /// Matches the literal SizeConst of 8 on the channel list, temperature, offset and
        /// measurement-value arrays. Callers allocate those arrays with this many elements so they
        /// match the declarations.
        /// </summary>
        public const int maxChannelListLength = 8;

        /// <summary>
        /// This is the only import that returns a raw IntPtr instead of taking a HandleRef. The
        /// caller keeps the value and wraps it, together with an owning object, in the HandleRef
        /// used by every later call, up to close. Resource_Name is marshaled in as a
        /// null-terminated ANSI string, the default when no CharSet is given.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_init")]
        public static extern int init(String Resource_Name, UInt16 ID_Query, UInt16 Reset_Device, out IntPtr Instrument_Handle);

        /// <summary>
        /// Reports a count through Resource_Count. The two imports that follow take an Index and
        /// the same HandleRef.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_findRsrc")]
        public static extern int findRsrc(HandleRef Instrument_Handle, out uint Resource_Count);

        /// <summary>
        /// Resource_Name must be a StringBuilder the caller has already sized, for example with
        /// bufferSize; the marshaler copies the native text back into it after the call.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getRsrcName")]
        public static extern int getRsrcName(HandleRef Instrument_Handle, UInt32 Index, StringBuilder Resource_Name);

        /// <summary>
        /// Three text outputs and a 16-bit availability flag come back in one call. Only their
        /// position tells the three builders apart, so passing them in a different order changes
        /// which text ends up in which builder.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getRsrcInfo")]
        public static extern int getRsrcInfo(HandleRef Instrument_Handle, UInt32 Index, StringBuilder Model_Name, StringBuilder Serial_Number, StringBuilder Manufacturer, out UInt16 Resource_Available);

        /// <summary>
        /// Temperature_Unit is a raw 16-bit code. No enum limits it here, so any range check
        /// happens either in the caller or in the native library; getTempUnit returns the same
        /// width.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTempUnit")]
        public static extern int setTempUnit(HandleRef Instrument_Handle, UInt16 Temperature_Unit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTempUnit")]
        public static extern int getTempUnit(HandleRef Instrument_Handle, out UInt16 Temperature_Unit);

        /// <summary>
        /// Each date and time component travels as its own 16-bit value. A caller starting from a
        /// DateTime must cast each component, and getTimeAndDate hands them back the same way, in
        /// the same order.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTimeAndDate")]
        public static extern int setTimeAndDate(HandleRef Instrument_Handle, UInt16 Year, UInt16 Month, UInt16 Day, UInt16 Hour, UInt16 Minute, UInt16 Second);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTimeAndDate")]
        public static extern int getTimeAndDate(HandleRef Instrument_Handle, out UInt16 Year, out UInt16 Month, out UInt16 Day, out UInt16 Hour, out UInt16 Minute, out UInt16 Second);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setLineFreqReject")]
        public static extern int setLineFreqReject(HandleRef Instrument_Handle, UInt16 Line_Erequency_Rejection);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLineFreqReject")]
        public static extern int getLineFreqReject(HandleRef Instrument_Handle, out UInt16 Line_Frequency_Rejection);

        /// <summary>
        /// Fills two caller-sized StringBuilders and three out doubles in a single call.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedInfo")]
        public static extern int getLedInfo(HandleRef Instrument_Handle, StringBuilder Led_Name, StringBuilder Led_Serial_Number, out double Led_Current_Limit, out double Led_Forward_Voltage, out double Led_Wavelength);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLogMessage")]
        public static extern int getLogMessage(HandleRef Instrument_Handle, StringBuilder Message);

        /// <summary>
        /// Returns both a numeric flag and a text description. The description builder must be
        /// sized in advance, like every other StringBuilder output.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getOpMode")]
        public static extern int getOpMode(HandleRef Instrument_Handle, out UInt32 OpModeFlag, StringBuilder OpModeDecsription);

        /// <summary>
        /// Unlike getOpMode, the description comes back as raw bytes in a caller array declared
        /// with SizeConst 256, the same value as bufferSize. No string marshaling is applied, so
        /// the caller decodes the bytes itself. Because the array is In, Out, the native writes
        /// show up in the same array instance the caller passed.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getExtendedOperationModes")]
        public static extern int getExtendedOperationModes(HandleRef Instrument_Handle, [MarshalAs(UnmanagedType.LPArray, SizeConst = 256), In, Out] byte[] OpModeDecsription);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_saveToNVMEM")]
        public static extern int saveToNVMEM(HandleRef Instrument_Handle, Int16 Gropup);

        /// <summary>
        /// Each meas and measure import from here through measTecVoltage takes only the handle and
        /// returns one reading through a single out double next to the status. A caller should read
        /// the value only after the status has been checked.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measDeviceTemperature")]
        public static extern int measDeviceTemperature(HandleRef Instrument_Handle, out double Device_Temperature);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measSupplyVoltage")]
        public static extern int measSupplyVoltage(HandleRef Instrument_Handle, out double Supply_Voltage);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measureLedCurrent")]
        public static extern int measureLedCurrent(HandleRef Instrument_Handle, out double Led_Current);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measureLedVoltage")]
        public static extern int measureLedVoltage(HandleRef Instrument_Handle, out double Led_Voltage);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measurePotiValue")]
        public static extern int measurePotiValue(HandleRef Instrument_Handle, out double Poti_Value);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measTecTemperature")]
        public static extern int measTecTemperature(HandleRef Instrument_Handle, out double Tec_Temperature);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measTecCurrent")]
        public static extern int measTecCurrent(HandleRef Instrument_Handle, out double Tec_Current);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measTecVoltage")]
        public static extern int measTecVoltage(HandleRef Instrument_Handle, out double Tec_Voltage);

        /// <summary>
        /// Reads a single channel, chosen by a byte. Is_New is a managed bool with no MarshalAs, so
        /// default marshaling passes it as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measTempTemperature")]
        public static extern int measTempTemperature(HandleRef Instrument_Handle, Byte Channel, out double Temperature, out bool Is_New);

        /// <summary>
        /// Variant that reads every channel at once. The caller supplies an array of
        /// maxChannelListLength doubles that the native side fills in place, and a single Is_New
        /// flag covers the whole set rather than each channel.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_measTempTemperatureAll")]
        public static extern int measTempTemperatureAll(HandleRef Instrument_Handle, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] double[] Temperatures, out bool Is_New);

        /// <summary>
        /// The managed name differs from the native entry point TLUP_switchLedOutput, so a search
        /// by the native name finds this declaration. getLedOutputState reads back the same 16-bit
        /// value.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_switchLedOutput")]
        public static extern int enableLedOutput(HandleRef Instrument_Handle, UInt16 LED_Output);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedOutputState")]
        public static extern int getLedOutputState(HandleRef Instrument_Handle, out UInt16 LED_Output);

        /// <summary>
        /// Follows the same pairing as the LED output: switchTecOutput writes a 16-bit state and
        /// getTecOutputState reads it back.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_switchTecOutput")]
        public static extern int switchTecOutput(HandleRef Instrument_Handle, UInt16 TEC_Output);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecOutputState")]
        public static extern int getTecOutputState(HandleRef Instrument_Handle, out UInt16 TEC_Output);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTempMeasurementState")]
        public static extern int setTempMeasurementState(HandleRef Instrument_Handle, UInt16 Temp_Measurement_State);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTempMeasurementState")]
        public static extern int getTempMeasurementState(HandleRef Instrument_Handle, out UInt16 Temp_Measurement_State);

        /// <summary>
        /// From here on, most settings come as set/get pairs whose signatures differ. The setter
        /// takes only the value, while the getter adds an Int16 Attribute before its out value. The
        /// Attribute is passed through unchanged and has no counterpart on the setter.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setLedCurrentLimitUser")]
        public static extern int setLedCurrentLimitUser(HandleRef Instrument_Handle, double LED_Current_Limit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedCurrentLimitUser")]
        public static extern int getLedCurrentLimitUser(HandleRef Instrument_Handle, Int16 Attribute, out double LED_Current_Limit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setLedCurrentSetpointStartup")]
        public static extern int setLedCurrentSetpointStartup(HandleRef Instrument_Handle, double LED_Current_Setpoint);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedCurrentSetpointStartup")]
        public static extern int getLedCurrentSetpointStartup(HandleRef Instrument_Handle, Int16 Attribute, out double LED_Current_Setpoint);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setLedCurrentSetpoint")]
        public static extern int setLedCurrentSetpoint(HandleRef Instrument_Handle, double LED_Current_Setpoint);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedCurrentSetpoint")]
        public static extern int getLedCurrentSetpoint(HandleRef Instrument_Handle, Int16 Attribute, out double LED_Current_Setpoint);

        /// <summary>
        /// These startup, disconnect and LED-type flags are managed bools with no MarshalAs, so
        /// each one marshals as a 4-byte value in both the setters and the out getters.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setLedSwitchOnAtStartup")]
        public static extern int setLedSwitchOnAtStartup(HandleRef Instrument_Handle, bool switchOnAtStartup);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedSwitchOnAtStartup")]
        public static extern int getLedSwitchOnAtStartup(HandleRef Instrument_Handle, out bool switchOnAtStartup);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setLedSwitchOffAtDisconnect")]
        public static extern int setLedSwitchOffAtDisconnect(HandleRef Instrument_Handle, bool switchOffAtDisconnect);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedSwitchOffAtDisconnect")]
        public static extern int getLedSwitchOffAtDisconnect(HandleRef Instrument_Handle, out bool switchOffAtDisconnect);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setLedUseNonThorlabsLed")]
        public static extern int setLedUseNonThorlabsLed(HandleRef Instrument_Handle, bool useNonThorlabsLed);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedUseNonThorlabsLed")]
        public static extern int getLedUseNonThorlabsLed(HandleRef Instrument_Handle, out bool useNonThorlabsLed);

        /// <summary>
        /// The setpoint source travels as a raw 16-bit code in both directions, with no enum
        /// limiting it on the managed side.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setLedCurrentSetpointSource")]
        public static extern int setLedCurrentSetpointSource(HandleRef Instrument_Handle, UInt16 Led_Current_Set_Source);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getLedCurrentSetpointSource")]
        public static extern int getLedCurrentSetpointSource(HandleRef Instrument_Handle, out UInt16 Led_Current_Set_Source);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecCurrLimit")]
        public static extern int setTecCurrLimit(HandleRef Instrument_Handle, double TEC_Current_Limit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecCurrLimit")]
        public static extern int getTecCurrLimit(HandleRef Instrument_Handle, Int16 Attribute, out double TEC_Current_Limit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecVoltLimit")]
        public static extern int getTecVoltLimit(HandleRef Instrument_Handle, Int16 Attribute, out double TEC_Voltage_Limit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecVoltLimit")]
        public static extern int setTecVoltLimit(HandleRef Instrument_Handle, double TEC_Voltage_Limit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecTempSetpoint")]
        public static extern int setTecTempSetpoint(HandleRef Instrument_Handle, double TEC_Temperature_Setpoint);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecTempSetpoint")]
        public static extern int getTecTempSetpoint(HandleRef Instrument_Handle, Int16 Attribute, out double TEC_Temperature_Setpoint);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecCurrent")]
        public static extern int getTecCurrent(HandleRef Instrument_Handle, Int16 Attribute, out double TEC_Current);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecVoltage")]
        public static extern int getTecVoltage(HandleRef Instrument_Handle, Int16 Attribute, out double TEC_Voltage);

        /// <summary>
        /// Sets four doubles together in one call. getTecPidParams returns the same four in the
        /// same order after its Attribute argument, so P, I, D and Period have to stay in this
        /// order on both sides.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecPidParams")]
        public static extern int setTecPidParams(HandleRef Instrument_Handle, double P_Share, double I_Share, double D_Share, double Period);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecPidParams")]
        public static extern int getTecPidParams(HandleRef Instrument_Handle, Int16 Attribute, out double P_Share, out double I_Share, out double D_Share, out double Period);

        /// <summary>
        /// Sets the critical gain and the oscillation period as one pair. The getter returns the
        /// same pair after an Attribute.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecCritGainAndOscillationPeriod")]
        public static extern int setTecCritGainAndOscillationPeriod(HandleRef Instrument_Handle, double P_Crit, double T_Crit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecCritGainAndOscillationPeriod")]
        public static extern int getTecCritGainAndOscillationPeriod(HandleRef Instrument_Handle, Int16 Attribute, out double P_Crit, out double T_Crit);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecTempProtWindow")]
        public static extern int setTecTempProtWindow(HandleRef Instrument_Handle, double Temperature_Window);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecTempProtWindow")]
        public static extern int getTecTempProtWindow(HandleRef Instrument_Handle, Int16 Attribute, out double Temperature_Window);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecTempProtDelay")]
        public static extern int setTecTempProtDelay(HandleRef Instrument_Handle, double Protection_Delay);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecTempProtDelay")]
        public static extern int getTecTempProtDelay(HandleRef Instrument_Handle, Int16 Attribute, out double Protection_Delay);

        /// <summary>
        /// Polarity is a managed bool marshaled as a 4-byte value. Unlike most TEC getters,
        /// getTecPolarity takes no Attribute.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecPolarity")]
        public static extern int setTecPolarity(HandleRef Instrument_Handle, bool Polarity);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecPolarity")]
        public static extern int getTecPolarity(HandleRef Instrument_Handle, out bool Polarity);

        /// <summary>
        /// Safety_Mask is a 32-bit unsigned value passed on bit for bit. The getter returns it at
        /// the same width, after an Attribute.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTecSafetyMask")]
        public static extern int setTecSafetyMask(HandleRef Instrument_Handle, UInt32 Safety_Mask);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTecSafetyMask")]
        public static extern int getTecSafetyMask(HandleRef Instrument_Handle, Int16 Attribute, out UInt32 Safety_Mask);

        /// <summary>
        /// Takes only the handle and reports its outcome through the returned status alone.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_clearTecError")]
        public static extern int clearTecError(HandleRef Instrument_Handle);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTempSensConfig")]
        public static extern int setTempSensConfig(HandleRef Instrument_Handle, UInt16 Temperatur_Sensor_Configuration);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTempSensConfig")]
        public static extern int getTempSensConfig(HandleRef Instrument_Handle, out UInt16 Temperatur_Sensor_Configuration);

        /// <summary>
        /// The managed name differs from the native entry point
        /// TLUP_getSteinhartHartParameterFromExponentialParameterConvertion. It takes t0, r0 and
        /// beta and returns six coefficients, A to F, through out doubles. These are the same six
        /// coefficients that getTemperatureRangesSHH and setThermSensConfig take as inputs, so this
        /// call's results can feed either one directly.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getSteinhartHartParameterFromExponentialParameterConvertion")]
        public static extern int convertExponentialParameterToSteinhartHartParameter(HandleRef Instrument_Handle, double t0, double r0, double beta, out double Steinhart_Hart_Param_A, out double Steinhart_Hart_Param_B, out double Steinhart_Hart_Param_C, out double Steinhart_Hart_Param_D, out double Steinhart_Hart_Param_E, out double Steinhart_Hart_Param_F);

        /// <summary>
        /// Takes the six coefficients by value and fills two caller arrays with minimum and maximum
        /// temperatures. Both arrays are declared with SizeConst stringLength (512) rather than a
        /// channel count. Both are In, Out, so the results appear in the arrays passed.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTemperatureRangesFromSteinhartHartParameters")]
        public static extern int getTemperatureRangesSHH(HandleRef Instrument_Handle, double Steinhart_Hart_Param_A, double Steinhart_Hart_Param_B, double Steinhart_Hart_Param_C, double Steinhart_Hart_Param_D, double Steinhart_Hart_Param_E, double Steinhart_Hart_Param_F, [MarshalAs(UnmanagedType.LPArray, SizeConst = stringLength), In, Out] double[] tempRangesMin, [MarshalAs(UnmanagedType.LPArray, SizeConst = stringLength), In, Out] double[] tempRangesMax);

        /// <summary>
        /// Configures the hardware channel chosen by Number_Of_Hardware_Channel with a range code
        /// and the six coefficients. getThermSensConfig reads the same fields back for a channel,
        /// in the same order.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setThermSensConfig")]
        public static extern int setThermSensConfig(HandleRef Instrument_Handle, UInt16 Number_Of_Hardware_Channel, UInt16 Temperature_Range, double Steinhart_Hart_Param_A, double Steinhart_Hart_Param_B, double Steinhart_Hart_Param_C, double Steinhart_Hart_Param_D, double Steinhart_Hart_Param_E, double Steinhart_Hart_Param_F);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getThermSensConfig")]
        public static extern int getThermSensConfig(HandleRef Instrument_Handle, UInt16 Number_Of_Hardware_Channel, out UInt16 Temperature_Range, out double Steinhart_Hart_Param_A, out double Steinhart_Hart_Param_B, out double Steinhart_Hart_Param_C, out double Steinhart_Hart_Param_D, out double Steinhart_Hart_Param_E, out double Steinhart_Hart_Param_F);

        /// <summary>
        /// The RTD and thermocouple variants below follow the same per-channel set/get pattern with
        /// fewer fields: two 16-bit codes here, and one for the thermocouple.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setRtdSensConfig")]
        public static extern int setRtdSensConfig(HandleRef Instrument_Handle, UInt16 Number_Of_Hardware_Channel, UInt16 RTD_Type, UInt16 Curve_Type);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getRtdSensConfig")]
        public static extern int getRtdSensConfig(HandleRef Instrument_Handle, UInt16 Number_Of_Hardware_Channel, out UInt16 RTD_Type, out UInt16 Curve_Type);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTcSensConfig")]
        public static extern int setTcSensConfig(HandleRef Instrument_Handle, UInt16 Number_Of_Hardware_Channel, UInt16 TC_Type);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTcSensConfig")]
        public static extern int getTcSensConfig(HandleRef Instrument_Handle, UInt16 Number_Of_Hardware_Channel, out UInt16 TC_Type);

        /// <summary>
        /// The channel list travels as a byte array of maxChannelListLength entries. The setter
        /// also marks it In, Out, so any native write to it is copied back into the caller's array.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setMeasChanList")]
        public static extern int setMeasChanList(HandleRef Instrument_Handle, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] byte[] Channel_List);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getMeasChanList")]
        public static extern int getMeasChanList(HandleRef Instrument_Handle, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] byte[] Channel_List);

        /// <summary>
        /// Takes a setpoint and an array of 8 measured temperatures, and fills a second array of 8
        /// offsets. That offset array has the same shape setTempOffsets accepts, so it can be
        /// passed straight to that call.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_calcTempOffsets")]
        public static extern int calcTempOffsets(HandleRef Instrument_Handle, double Temperature_Setpoint, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] double[] Temperature_Measured, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] double[] Temperature_Offsets);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTempOffsets")]
        public static extern int setTempOffsets(HandleRef Instrument_Handle, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] double[] Offset_List);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTempOffsets")]
        public static extern int getTempOffsets(HandleRef Instrument_Handle, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] double[] Offset_List);

        /// <summary>
        /// Data sets are addressed by 16-bit numbers: this call reports how many exist, and the
        /// delete and select calls below each take one.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getNumDataSets")]
        public static extern int getNumDatasets(HandleRef Instrument_Handle, out UInt16 Number_of_Data_Sets);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_deleteDataSet")]
        public static extern int deleteDataset(HandleRef Instrument_Handle, UInt16 DataSet_Delete);

        /// <summary>
        /// None of the CurrDataset calls takes a data set number, so their own arguments never
        /// choose which set they read; this select call is the import here that takes one.
        /// selectedCurrDataset reads that choice back.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_selectCurrDataSet")]
        public static extern int selectCurrDataset(HandleRef Instrument_Handle, UInt16 Number_of_current_Data_Set);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_selectedCurrDataSet")]
        public static extern int selectedCurrDataset(HandleRef Instrument_Handle, out UInt16 Number_of_Current_Data_Set);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getRunStateCurrDataSet")]
        public static extern int getRunStateCurrDataset(HandleRef Instrument_Handle, out UInt16 Run_State_of_Current_Data_Set);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getNameCurrDataSet")]
        public static extern int getNameCurrDataset(HandleRef Instrument_Handle, StringBuilder Name_of_the_current_Data_Set);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getStartTimeCurrDataSet")]
        public static extern int getStartTimeCurrDataset(HandleRef Instrument_Handle, out UInt16 Year, out UInt16 Month, out UInt16 Day, out UInt16 Hour, out UInt16 Minute, out UInt16 Second);

        /// <summary>
        /// The row count comes back as 16 bits and the column count below as 32 bits, so code that
        /// compares or multiplies the two should widen the row count first.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getRowCountCurrDataSet")]
        public static extern int getRowCountCurrDataset(HandleRef Instrument_Handle, out UInt16 Measured_Channels);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getColumnCountCurrDataSet")]
        public static extern int getColumnCountCurrDataset(HandleRef Instrument_Handle, out UInt32 Column_Count);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTimeDistCurrDataSet")]
        public static extern int getTimeDistCurrDataset(HandleRef Instrument_Handle, out UInt32 Measurement_Interval);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getSensConfigCurrDataSet")]
        public static extern int getSensConfigCurrDataset(HandleRef Instrument_Handle, out UInt16 Data_Set_Configuration);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getMeasChanListCurrDataSet")]
        public static extern int getMeasChanListCurrDataset(HandleRef Instrument_Handle, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] byte[] List_of_Measurement_Channels);

        /// <summary>
        /// Addresses one value by a signed int column and a byte channel. getAllValCurrDataset
        /// below reads every channel of one column at once into an array of 8 doubles filled in
        /// place.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getSingleValCurrDataSet")]
        public static extern int getSingleValCurrDataset(HandleRef Instrument_Handle, int Column_No, byte Channel_No, out double Measurement_Value);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getAllValCurrDataSet")]
        public static extern int getAllValCurrDataset(HandleRef Instrument_Handle, int Column_No, [MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] double[] Measurement_Values);

        /// <summary>
        /// Name is a managed string marshaled in as a null-terminated ANSI string, the default with
        /// no CharSet. getNameNextDataset reads the name back into a StringBuilder the caller
        /// sizes.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setNameNextDataSet")]
        public static extern int setNameNextDataset(HandleRef Instrument_Handle, string Name);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getNameNextDataSet")]
        public static extern int getNameNextDataset(HandleRef Instrument_Handle, StringBuilder Name);

        /// <summary>
        /// Time_Dist is a 32-bit unsigned value in both directions. Only the getter takes the extra
        /// Attr argument.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_setTimeDistNextDataSet")]
        public static extern int setTimeDistNextDataset(HandleRef Instrument_Handle, UInt32 Time_Dist);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getTimeDistNextDataSet")]
        public static extern int getTimeDistNextDataset(HandleRef Instrument_Handle, Int16 Attr, out UInt32 Time_Dist);

        /// <summary>
        /// error_query returns a code through Error_Code along with text. error_message, below,
        /// instead takes a code as input and only fills in text; ThrowError uses error_message.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_error_query")]
        public static extern int error_query(HandleRef Instrument_Handle, out int Error_Code, StringBuilder Error_Message);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_reset")]
        public static extern int reset(HandleRef Instrument_Handle);

        /// <summary>
        /// Returns a signed 16-bit result code and a message builder that the caller must size in
        /// advance.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_self_test")]
        public static extern int self_test(HandleRef Instrument_Handle, out Int16 Self_Test_Result, StringBuilder Self_Test_Message);

        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_revision_query")]
        public static extern int revision_query(HandleRef Instrument_Handle, StringBuilder Instrument_Driver_Revision, StringBuilder Firmware_Revision);

        /// <summary>
        /// Fills four caller-sized builders, identified only by position, in one call.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_identificationQuery")]
        public static extern int identificationQuery(HandleRef Instrument_Handle, StringBuilder Manufacturer_Name, StringBuilder Device_Name, StringBuilder Serial_Number, StringBuilder Firmware_Revision);

        /// <summary>
        /// calibrationMessageLength (256) is the capacity constant named for this Message buffer.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_getCalibrationMsg")]
        public static extern int getCalibrationMsg(HandleRef Instrument_Handle, StringBuilder Message);

        /// <summary>
        /// Closes the handle session: init opens the handle, the other imports use it, and this
        /// call ends it.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_close")]
        public static extern int close(HandleRef Instrument_Handle);

        /// <summary>
        /// Converts a status code into text in the caller's builder. This is the lookup ThrowError
        /// relies on to build exception messages.
        /// </summary>
        [DllImport(nativeLibrary, CallingConvention = CallingConvention.StdCall, EntryPoint = "TLUP_errorMessage")]
        public static extern int error_message(HandleRef Instrument_Handle, int Error_Code, StringBuilder Error_Message);


        /// <summary>
        /// Central status check. A status of zero or above always passes through unchanged, and a
        /// negative status also passes through while throwErrorsAsException is false. For example,
        /// status -1 with the flag true calls ThrowError, which never returns, so the return line
        /// is reached only on the paths that do not throw.
        /// </summary>
        public static int TestForError(HandleRef handle, int status)
        {
            // The flag is tested first, so with exceptions turned off no error-text lookup is made
            // at all.
            if (throwErrorsAsException && (status < 0))
            {
                ThrowError(handle, status);
            }
            return status;
        }

        /// <summary>
        /// Always throws and never returns normally, despite its int return type. It asks the
        /// native library for the text of code through error_message, using the same handle, then
        /// throws an ExternalException that carries both that text and the original code.
        /// </summary>
        public static int ThrowError(HandleRef handle, int code)
        {
            // A capacity of stringLength (512) sets how much text the native side can write back.
            StringBuilder error_msg = new StringBuilder(stringLength);
            // The status returned by this lookup is discarded. If the lookup itself fails,
            // execution still reaches the throw below, which carries the original code rather than
            // the lookup's status.
            error_message(handle, code, error_msg);

            // ExternalException keeps code in its ErrorCode property, so a catch block can branch
            // on the numeric status instead of parsing the message text.
            throw new ExternalException(error_msg.ToString(), code);
        }
    }
}
