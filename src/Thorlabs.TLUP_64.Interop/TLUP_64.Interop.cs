using System;
using System.Runtime.InteropServices;
using System.Text;
using Thorlabs.TLUP_64.Interop.PInvoke;

namespace Thorlabs.TLUP_64.Interop
{
	/// <summary>
	/// Every public method forwards to one native driver function, runs NativeMethods.TestForError
	/// on its status code and returns that code unchanged. With ThrowErrorsAsException off, callers
	/// must check the returned value themselves.
	/// </summary>
	public class TLUP : IDisposable
	{
		/// <summary>
		/// HandleRef keeps this object reachable until each native call returns. The finalizer
		/// therefore cannot close the session while a call that uses it is still running.
		/// </summary>
		protected HandleRef handle;

		#region Properties
		/// <summary>
		/// The Default buffer size to pass when getting a string from the driver.
		/// </summary>
		public static Int32 BufferSize {
			// No string method here allocates or resizes a buffer. Callers create each
			// StringBuilder with enough capacity, e.g. new StringBuilder(BufferSize), before
			// passing it in.
			get { return 256; }
		}

		/// <summary>
		/// Gets strings by calling TLUP_Get***
		/// They are often 512 characters in length.
		/// </summary>
		public static Int32 StringLength 
        {
			// Getters whose text can reach 512 characters need a StringBuilder of capacity
			// StringLength. The wrapper passes the caller's capacity on as given.
			get { return 512; }
		}

		public static Int32 StringLengthDataSetName {
			// Names passed to SetNameNextDataSet are limited to 80 characters, and
			// GetNameNextDataSet needs a StringBuilder of at least this capacity.
			get { return 80; }
		}

		public static Int32 MaxChannelListLength
		{
			// Length of the channel-list Byte arrays passed to SetMeasChanList and
			// GetMeasChanList. The wrapper neither allocates nor checks them.
			get { return 8; }
		}
		/// <summary>
		/// If true, driver calls that return an error code will throw an exception.
		/// </summary>
		public bool ThrowErrorsAsException {
			// The flag lives in a static field of NativeMethods, so every TLUP instance in the
			// process shares it. Setting it through one instance changes error handling for all of
			// them, including instances used on other threads.
			get { return NativeMethods.throwErrorsAsException; }
			set { NativeMethods.throwErrorsAsException = value; }
		}
		#endregion //Properties

		/// <summary>
		/// Returns the session handle previously obtained from constructor.
		/// </summary>
		public IntPtr Handle 
        {
			// After Dispose this is IntPtr.Zero, because the HandleRef is replaced with an empty
			// one.
			get { return handle.Handle; }
		}

		/// <summary>
		/// This function returns the number of TLUP resources available to the system. 
        /// To obtain information concerning a particular resource, use the driver function TLUP_getRsrsName.
		/// </summary>
		/// <param name="resourceCount">Returns the number of found TLUP instruments.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_findRsrc driver function.</returns>
		public Int32 FindResource(out UInt32 resourceCount)
        {
			Int32 returnValue = NativeMethods.findRsrc(handle, out resourceCount);
			// The count bounds the idx accepted by GetResourceName and GetResourceInformation.
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// You can use this function to return the information about a given TLUP resource. 
        /// The function returns information for a given TLUP resource.
		/// </summary>
		/// <param name="idx">This number must be between [0..TLUP_findRsrc]</param>
		/// <param name="resourceName">This string will return the VISA address for the specified resource.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getRsrsName driver function.</returns>
		public Int32 GetResourceName(UInt32 idx, StringBuilder resourceName)
        {
			// The address returned here is the form the resourceName constructor expects, so
			// enumeration then GetResourceName then new TLUP(name, ...) opens a device.
			Int32 returnValue = NativeMethods.getRsrcName(handle, idx, resourceName);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// You can use this function to return the information about a given TLUP resource. 
        /// The function returns information for a given TLUP resource.
		/// </summary>
		/// <param name="idx">This number must be between [0..TLUP_findRsrc]</param>
		/// <param name="modelName">Returns the model name of the instrument 
        /// specified by the VISA address passed to this VI. 
		/// For example: TLUP_getRsrcInfo returns TLUP211.</param>
		/// <param name="serialNumber">Returns the serial number of the instrument specified 
        /// by the VISA address passed to this VI.</param>
		/// <param name="manufacturer">Returns the manufacturer of the instrument specified 
        /// by the VISA address passed to this VI.</param>
		/// <param name="isAvailable">Tells you if the VISA address is currently available.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getRsrcInfo driver function.</returns>
		public Int32 GetResourceInformation(UInt32 idx, StringBuilder modelName, StringBuilder serialNumber, StringBuilder manufacturer, out Boolean isAvailable)
        {
			UInt16 _isAvailable;
			// All three StringBuilders need their capacity set by the caller before this call.
			Int32 returnValue = NativeMethods.getRsrcInfo(handle, idx, modelName, serialNumber, manufacturer, out _isAvailable);
			// Any nonzero UInt16 becomes true. The conversion runs before the error check, so with
			// exceptions off isAvailable is assigned even for a failing call; check the return
			// code before relying on it.
			isAvailable = Convert.ToBoolean(_isAvailable);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		#region Constructors
		/// <summary>
		/// Starts as true so that an object whose constructor never finished counts as already
		/// disposed. Field initializers run before the constructor body, so if init or TestForError
		/// throws, the finalizer still runs on the half-built object but skips NativeMethods.close.
		/// </summary>
		private Boolean disposed = true;

		/// <summary>
		/// Creates a TLUP instance from an existing session handle.
		/// </summary>
		/// <param name="instrumentHandle">TLUP_64.Interop session handle pointer.</param>
		public TLUP(IntPtr instrumentHandle)
		{
			// This object takes ownership of the handle, because Dispose or the finalizer will
			// close it. The same native session must not be wrapped by a second TLUP or closed
			// elsewhere, or close runs on it twice.
			handle = new HandleRef(this, instrumentHandle);
			disposed = false;
		}

		/// <summary>
		/// Initializes the TLUP instrument driver with options, performs optional queries, and optionally resets the instrument.
		/// </summary>
		/// <param name="resourceName">The VISA address of the specified instrument.</param>
		/// <param name="queryID">If True, the driver will identify the instrument. By performing this query the driver can check if the device specified by the VISA address is really a TLUP driver.</param>
		/// <param name="resetDevice">If True, the device measurement configuration will be reset at startup.</param>
		public TLUP(String resourceName, Boolean queryID, Boolean resetDevice)
        {
			IntPtr instrumentHandle;
			// Convert.ToUInt16 turns each Boolean into 1 or 0 for the driver.
			Int32 initCode = NativeMethods.init(resourceName, Convert.ToUInt16(queryID), Convert.ToUInt16(resetDevice), out instrumentHandle);
			// The handle is wrapped before the error check because TestForError takes the handle
			// along with the status code.
			handle = new HandleRef(this, instrumentHandle);
	
			// If this throws, disposed stays true and this object never closes the handle that
			// init returned. With exceptions off, construction finishes even after a failed init:
			// disposed becomes false, and Dispose later passes that handle to close.
			NativeMethods.TestForError(handle, initCode);
			disposed = false;
		}
		#endregion //Constructors

		/// <summary>
		/// You can use this function to create and return a description string for the input error code.
		/// </summary>
		/// <param name="errorCode">This is the error code you want to obtain an error description for.</param>
		/// <param name="errorMessage">This string will return the error description for the specified error code.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_error_message driver function.</returns>
		public Int32 ErrorMessage(Int32 errorCode, StringBuilder errorMessage)
        {
			// The status of the lookup itself is tested too, so a failing lookup can throw when
			// ThrowErrorsAsException is on.
			Int32 returnValue = NativeMethods.error_message(handle, errorCode, errorMessage);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to select the temperature unit which is used for the temperature measurement and the return value of the measurement functions.
		/// </summary>
		/// <param name="temperatureUnit">The unit to be selected: TLUP_TEMP_UNIT_CELSIUS, TLUP_TEMP_UNIT_FAHRENHEIT, TLUP_TEMP_UNIT_KELVIN.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTempUnit driver function.</returns>
		public Int32 SetTemperatureUnit(TLUP_TEMP_UNIT temperatureUnit)
        {
			// The enum value is cast to UInt16 with no check that it is a defined member.
			Int32 returnValue = NativeMethods.setTempUnit(handle, (UInt16) temperatureUnit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to query information about the temperature unit which is used for the temperature measurement and the return value of the measurement functions.
		/// </summary>
		/// <param name="temperatureUnit">Returns the temperature unit: TLUP_TEMP_UNIT_CELSIUS, TLUP_TEMP_UNIT_FAHRENHEIT, TLUP_TEMP_UNIT_KELVIN.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTempUnit driver function.</returns>
		public Int32 GetTemperatureUnit(out TLUP_TEMP_UNIT temperatureUnit)
        {
			UInt16 _temperatureUnit;
			Int32 returnValue = NativeMethods.getTempUnit(handle, out _temperatureUnit);
			// The UInt16 is cast without validation; a value outside the enum's members passes
			// through as an undefined TLUP_TEMP_UNIT.
			temperatureUnit = (TLUP_TEMP_UNIT) _temperatureUnit;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// You can use this function to set the time and date of the TLUP Temperature sensor.
		/// </summary>
		/// <param name="year">This is the year value.</param>
		/// <param name="month">This is the month value.</param>
		/// <param name="day">This is the day value.</param>
		/// <param name="hour">This is the hour value.</param>
		/// <param name="minute">This is the minute value.</param>
		/// <param name="second">This is the second value.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTimeAndDate driver function.</returns>
		public Int32 SetDateTime(UInt16 year, UInt16 month, UInt16 day, UInt16 hour, UInt16 minute, UInt16 second)
        {
			// Month is one-based, matching GetDateTime. No field is range-checked here.
			Int32 returnValue = NativeMethods.setTimeAndDate(handle, year, month, day, hour, minute, second);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// You can use this function to read the time and date of the TLUP Temperature sensor.
		/// </summary>
		/// <param name="year">This is the reference for the year value. The return value will use the year format YYYY and will be e.g. '2013'.</param>
		/// <param name="month">This is the reference for the month value.  The month number will be one based. That means e.g.: '5' for May, '12' for December.</param>
		/// <param name="day">This is the reference for the day value.</param>
		/// <param name="hour">This is the reference for the hour value.</param>
		/// <param name="minute">This is the reference for the minute value.</param>
		/// <param name="second">This is the reference for the second value.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTimeAndDate driver function.</returns>
		public Int32 GetDateTime(out UInt16 year, out UInt16 month, out UInt16 day, out UInt16 hour, out UInt16 minute, out UInt16 second)
        {
			// The year comes back with four digits and the month one-based, e.g. 5 for May.
			Int32 returnValue = NativeMethods.getTimeAndDate(handle, out year, out month, out day, out hour, out minute, out second);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}
		
		/// <summary>
		/// Use this function to select the frequency.
		/// </summary>
		/// <param name="lineFrequencyRejection">The line frequency rejection to be selected.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setLineFreqReject driver function.</returns>
		public Int32 SetLineFrequencyRejection(TLUP_LINE_FREQ_REJECTION lineFrequencyRejection)
        {
			Int32 returnValue = NativeMethods.setLineFreqReject(handle, (UInt16) lineFrequencyRejection);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to query information about the line frequency rejection.
		/// </summary>
		/// <param name="lineFrequencyRejection">Returns the line frequency rejection.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getLineFreqReject driver function.</returns>
		public Int32 GetLineFrequencyRejection(out TLUP_LINE_FREQ_REJECTION lineFrequencyRejection)
        {
			UInt16 _lineFrequencyRejection;
			Int32 returnValue = NativeMethods.getLineFreqReject(handle, out _lineFrequencyRejection);
			// Cast without validation, like the other enum getters.
			lineFrequencyRejection = (TLUP_LINE_FREQ_REJECTION) _lineFrequencyRejection;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to get information about the connected Thorlabs LED.
		/// </summary>
		/// <param name="Led_Name">The LED name.</param>
		/// <param name="Led_Serial_Number">The LED Serial Number.</param>
		/// <param name="Led_Current_Limit">The maximum LED Current.</param>
		/// <param name="Led_Forward_Voltage">The LED forward voltage.</param>
		/// <param name="Led_Wavelength">The LED wavelength.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_getInfo driver function.</returns>
		public Int32 Led_GetInfo(StringBuilder Led_Name, StringBuilder Led_Serial_Number, out Double Led_Current_Limit, out Double Led_Forward_Voltage, out Double Led_Wavelength)
        {
			// Both StringBuilders need capacity set by the caller. The current limit comes back as
			// a Double next to the mA-based LED setters.
			Int32 returnValue = NativeMethods.getLedInfo(handle, Led_Name, Led_Serial_Number, out Led_Current_Limit, out Led_Forward_Voltage, out Led_Wavelength);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}
		
		/// <summary>
		/// Use this function to get the last warning or information messages about the state of TLUP.
		/// </summary>
		/// <param name="Message">Returns the last info message.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getLogMessage driver function.</returns>
		public Int32 GetLogMessage(StringBuilder Message)
        {
			Int32 returnValue = NativeMethods.getLogMessage(handle, Message);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to return the operation mode of TLUP.
		/// </summary>
		/// <param name="operationMode">Returns the operation mode of TLUP.</param>
		/// <param name="operationModeDescription">Returns a string with information about the operation mode.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getOpMode driver function.</returns>
		public Int32 GetOperationMode(out TLUP_OPERATING_MODE_opMode operationMode, StringBuilder operationModeDescription)
        {
			UInt32 _operationMode;
			Int32 returnValue = NativeMethods.getOpMode(handle, out _operationMode, operationModeDescription);
			// The UInt32 from the driver is narrowed to Byte before the enum cast, so only the low
			// 8 bits survive. In the default unchecked context 258 (0x102) becomes 2 without an
			// exception.
			operationMode = (TLUP_OPERATING_MODE_opMode) (Byte) _operationMode;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to query extended operation modes.
		/// </summary>
		/// <param name="extendedOperationModes">Returns the extended operation modes.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getExtendedOperationModes driver function.</returns>
		public Int32 GetExtendedOperationModes([In, Out] Byte[] extendedOperationModes)
        {
			// The caller sizes the array; no length goes to the driver, so the array must hold
			// everything the driver writes.
			Int32 returnValue = NativeMethods.getExtendedOperationModes(handle, extendedOperationModes);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to save the current settings of TLUP to non volatile memory.
		/// </summary>
		/// <param name="Group">An enumeration specifying the settings group.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_saveToNVMEM driver function.</returns>
		public Int32 SaveToNVMEM(TLUP_SAVE_TO_NVMEM Group)
        {
			// Unlike most setters here, the group goes to the driver as a signed Int16.
			Int32 returnValue = NativeMethods.saveToNVMEM(handle, (Int16) Group);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}
		
		/// <summary>
		/// Use this function to read out the TLUP
        /// internal temperature sensor used for overtemperature protection.
		/// </summary>
		/// <param name="Device_Temperature">Internal device temperature.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_measDeviceTemperature driver function.</returns>
		public Int32 MeasDeviceTemperature(out Double Device_Temperature)
        {
			Int32 returnValue = NativeMethods.measDeviceTemperature(handle, out Device_Temperature);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read out the TLUP internal Supply Voltage measurement used for overvoltage protection.
		/// </summary>
		/// <param name="Supply_Voltage">Supply Voltage in milliVolts.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_measSupplyVoltage driver function.</returns>
		public Int32 MeasSupplyVoltage(out Double Supply_Voltage)
        {
			// Reported in millivolts: 12 V reads as 12000.
			Int32 returnValue = NativeMethods.measSupplyVoltage(handle, out Supply_Voltage);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to measure the TLUP LED current.
		/// </summary>
		/// <param name="Led_Current">The LED Current in Ampere.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_measureLEDCurrent driver function.</returns>
		public Int32 Led_MeasureLEDCurrent(out Double Led_Current)
        {
			// Amperes here, while the LED setpoint and limit setters take milliamperes: 0.35 A
			// read here matches a setpoint of 350.
			Int32 returnValue = NativeMethods.measureLedCurrent(handle, out Led_Current);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to measure the TLUP LED voltage.
		/// </summary>
		/// <param name="Led_Voltage">Returns the LED voltage in Volt.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_measureLEDVoltage driver function.</returns>
		public Int32 Led_MeasureLEDVoltage(out Double Led_Voltage)
        {
			Int32 returnValue = NativeMethods.measureLedVoltage(handle, out Led_Voltage);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to measure the TLUP Poti Value.
		/// </summary>
		/// <param name="Poti_Value">Poti Value (0 to 1)</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_measurePotiValue driver function.</returns>
		public Int32 Led_MeasurePotiValue(out Double Poti_Value)
        {
			// Ranges from 0 to 1, a fraction of the potentiometer travel, not a current.
			Int32 returnValue = NativeMethods.measurePotiValue(handle, out Poti_Value);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to measure the TLUP TEC temperature on board sensor 
		/// (Hot side is the plate for the cooled object; opposite side is Cold side).
		/// </summary>
		/// <param name="Tec_Temperature">Temperature in Celsius/Kelvin or Fahrenheit.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_measTecTemperature driver function.</returns>
		public Int32 MeasTecTemperature(out Double Tec_Temperature)
        {
			// The value is in the unit currently selected by SetTemperatureUnit.
			Int32 returnValue = NativeMethods.measTecTemperature(handle, out Tec_Temperature);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to measure the TLUP TEC current.
		/// </summary>
		/// <param name="Tec_Current">Current in Ampere.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_measTecCurrent driver function.</returns>
		public Int32 MeasTecCurrent(out Double Tec_Current)
        {
			Int32 returnValue = NativeMethods.measTecCurrent(handle, out Tec_Current);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to measure the TLUP TEC voltage.
		/// </summary>
		/// <param name="Tec_Voltage">Voltage in Volt.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_measTecVoltage driver function.</returns>
		public Int32 MeasTecVoltage(out Double Tec_Voltage)
        {
			Int32 returnValue = NativeMethods.measTecVoltage(handle, out Tec_Voltage);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to measure the temperature.
		/// </summary>
		/// <param name="Channel">TLUP hardware channel (physical channel). Allowed values are: 1 to 8</param>
		/// <param name="Temperature">Returns the temperature in the selected Unit.</param>
		/// <param name="Is_New">Returns if the measurement is no new measurement value; the measurement is repeated because of a new temperature unit.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_measTempTemperature driver function.</returns>
		public Int32 MeasTempTemperature(Byte Channel, out Double Temperature, out Boolean Is_New)
        {
			// Channel is one-based, 1 to 8. Is_New is marshalled straight into the Boolean with no
			// conversion.
			Int32 returnValue = NativeMethods.measTempTemperature(handle, Channel, out Temperature, out Is_New);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to measure all temperatures.
		/// </summary>
		/// <param name="Temperatures">Returns the return value is an array with eight temperature values.</param>
		/// <param name="Is_New">Returns if the measurement is no new measurement value; the measurement is repeated because of a new temperature unit.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_measTempTemperatureAll driver function.</returns>
		public Int32 MeasTempTemperatureAll([In, Out] Double[] Temperatures, out Boolean Is_New)
        {
			// The array must hold eight doubles, one per input channel; its length is not checked.
			Int32 returnValue = NativeMethods.measTempTemperatureAll(handle, Temperatures, out Is_New);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to switch on/off LED output Little endian ("OPC 1" if enabled)
		/// </summary>
		/// <param name="Enable">Switch LED output ON(true) or OFF(false).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_enableOutput driver function.</returns>
		public Int32 Led_EnableOutput(Boolean Enable)
        {
			// Convert.ToUInt16 maps true to 1 and false to 0.
			Int32 returnValue = NativeMethods.enableLedOutput(handle, Convert.ToUInt16(Enable));
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the LED output
		/// </summary>
		/// <param name="Enabled">Returns the current output state of the LED, on(true)/off(false).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_outputEnabled driver function.</returns>
		public Int32 Led_OutputEnabled(out Boolean Enabled)
        {
			UInt16 _Enabled;
			Int32 returnValue = NativeMethods.getLedOutputState(handle, out _Enabled);
			// Any nonzero state reads as true.
			Enabled = Convert.ToBoolean(_Enabled);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to switch on/off TEC output Little endian ("TEC 1" if enabled)
		/// </summary>
		/// <param name="TEC_Output">Switch TEC output on(true) or off(false).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_switchTecOutput driver function.</returns>
		public Int32 SwitchTecOutput(Boolean TEC_Output)
        {
			Int32 returnValue = NativeMethods.switchTecOutput(handle, Convert.ToUInt16(TEC_Output));
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the state of the TEC output.
		/// </summary>
		/// <param name="TEC_Output">Returns the TEC output on(true) or off(false).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecOutputState driver function.</returns>
		public Int32 GetTecOutputState(out Boolean TEC_Output)
        {
			UInt16 _TEC_Output;
			Int32 returnValue = NativeMethods.getTecOutputState(handle, out _TEC_Output);
			// Any nonzero state reads as true.
			TEC_Output = Convert.ToBoolean(_TEC_Output);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to start or stop the temperature measurement.
		/// </summary>
		/// <param name="Temp_Measurement_State">Switch measurement on or off.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTempMeasurementState driver function.</returns>
		public Int32 SetTempMeasurementState(TLUP_TEMP_MEAS_STATE Temp_Measurement_State)
        {
			// Cast to UInt16 without range checking.
			Int32 returnValue = NativeMethods.setTempMeasurementState(handle, (UInt16) Temp_Measurement_State);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read if the measuring is currently switched on.
		/// </summary>
		/// <param name="Temp_Measurement_State">Returns the measurement state.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTempMeasurementState driver function.</returns>
		public Int32 GetTempMeasurementState(out TLUP_TEMP_MEAS_STATE Temp_Measurement_State)
        {
			UInt16 _Temp_Measurement_State;
			Int32 returnValue = NativeMethods.getTempMeasurementState(handle, out _Temp_Measurement_State);
			Temp_Measurement_State = (TLUP_TEMP_MEAS_STATE) _Temp_Measurement_State;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the maximum current limit for the TLUP LED in mA.
		/// </summary>
		/// <param name="LED_Current_Limit">LED Current limit in mA (min. 0.001 mA, max. 1000 mA).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_setCurrentLimitUser driver function.</returns>
		public Int32 Led_SetCurrentLimitUser(Double LED_Current_Limit)
        {
			// Milliamperes: 0.5 A is passed as 500. The documented range is 0.001 to 1000 mA.
			Int32 returnValue = NativeMethods.setLedCurrentLimitUser(handle, LED_Current_Limit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the set value for the maximum current limit for the TLUP LED in mA.
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="LED_Current_Limit">Returns the current LED Current Limit in mA.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_getCurrentLimitUser driver function.</returns>
		public Int32 Led_GetCurrentLimitUser(TLUP_ATTR Attribute, out Double LED_Current_Limit)
        {
			// The attribute selects which stored value is read and is sent as a signed Int16, as
			// in every attribute getter here.
			Int32 returnValue = NativeMethods.getLedCurrentLimitUser(handle, (Int16) Attribute, out LED_Current_Limit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set start up value for the TLUP LED current set point value in mA. 
		/// </summary>
		/// <param name="LED_Current_Setpoint">LED Current Setpoint in mA.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_setCurrentSetpointStartup driver function.</returns>
		public Int32 Led_SetCurrentSetpointStartup(Double LED_Current_Setpoint)
        {
			// Startup value in mA, kept apart from the live setpoint written by
			// Led_SetCurrentSetpoint.
			Int32 returnValue = NativeMethods.setLedCurrentSetpointStartup(handle, LED_Current_Setpoint);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the current set point value for the TLUP LED current on start-up in mA. 
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="LED_Current_Setpoint">Returns the LED Current Setpoint in mA.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_getCurrentSetpointStartup driver function.</returns>
		public Int32 Led_GetCurrentSetpointStartup(TLUP_ATTR Attribute, out Double LED_Current_Setpoint)
        {
			Int32 returnValue = NativeMethods.getLedCurrentSetpointStartup(handle, (Int16) Attribute, out LED_Current_Setpoint);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set current setpoint for Thorlabs LED in mA.
		/// </summary>
		/// <param name="LED_Current_Setpoint">LED Current Setpoint in mA.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_setCurrentSetpoint driver function.</returns>
		public Int32 Led_SetCurrentSetpoint(Double LED_Current_Setpoint)
        {
			// Milliamperes: 350 mA is passed as 350, not 0.35.
			Int32 returnValue = NativeMethods.setLedCurrentSetpoint(handle, LED_Current_Setpoint);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the current setpoint for Thorlabs LED in mA. 
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="LED_Current_Setpoint">Returns the LED Current Setpoint in mA.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_getCurrentSetpoint driver function.</returns>
		public Int32 Led_GetCurrentSetpoint(TLUP_ATTR Attribute, out Double LED_Current_Setpoint)
        {
			Int32 returnValue = NativeMethods.getLedCurrentSetpoint(handle, (Int16) Attribute, out LED_Current_Setpoint);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to turn LED output on or off at driver startup. 
		/// </summary>
		/// <param name="switchOnAtStartup">LED turn on/off at driver startup (on:true, off:false).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_setSwitchOnAtStartup driver function.</returns>
		public Int32 Led_SwitchOnAtStartup(Boolean switchOnAtStartup)
        {
			// setLedSwitchOnAtStartup takes the Boolean directly, whereas Led_EnableOutput and
			// SwitchTecOutput convert to a 0/1 UInt16 first.
			Int32 returnValue = NativeMethods.setLedSwitchOnAtStartup(handle, switchOnAtStartup);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to check if LED is switched on (true) or switched off (false) at driver startup.
		/// </summary>
		/// <param name="switchOnAtStartup">LED switched on/off at driver startup (on:true, off:false).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_getSwitchOnAtStartup driver function.</returns>
		public Int32 Led_GetSwitchOnAtStartup(out Boolean switchOnAtStartup)
        {
			Int32 returnValue = NativeMethods.getLedSwitchOnAtStartup(handle, out switchOnAtStartup);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use turn LED output off at disconnect or after a specific time of inactivity.
		/// </summary>
		/// <param name="switchOffAtDisconnect">LED turn off at disconnect (on:true, off:false).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_setSwitchOffAtDisconnect driver function.</returns>
		public Int32 Led_SwitchOffAtDisconnect(Boolean switchOffAtDisconnect)
        {
			Int32 returnValue = NativeMethods.setLedSwitchOffAtDisconnect(handle, switchOffAtDisconnect);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to check if LED will switch off (true) or stays on (false) at disconnect or after a timeout.
		/// </summary>
		/// <param name="switchOffAtDisconnect">LED turn off at disconnect (on:true, off:false).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_getSwitchOffAtDisconnect driver function.</returns>
		public Int32 Led_GetSwitchOffAtDisconnect(out Boolean switchOffAtDisconnect)
        {
			Int32 returnValue = NativeMethods.getLedSwitchOffAtDisconnect(handle, out switchOffAtDisconnect);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to specify that TLUP LED Driver controls a non-Thorlabs LED.
		/// </summary>
		/// <param name="useNonThorlabsLed">true allows LED initialisation and control of a non-Thorlabs LED.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_setUseNonThorlabsLed driver function.</returns>
		public Int32 Led_SetUseNonThorlabsLed(Boolean useNonThorlabsLed)
        {
			Int32 returnValue = NativeMethods.setLedUseNonThorlabsLed(handle, useNonThorlabsLed);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to check if the TLUP LED Driver controls a non-Thorlabs LED.
		/// </summary>
		/// <param name="useNonThorlabsLed">true allows LED initialisation and control of a non-Thorlabs LED.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_getUseNonThorlabsLed driver function.</returns>
		public Int32 Led_GetUseNonThorlabsLed(out Boolean useNonThorlabsLed)
        {
			Int32 returnValue = NativeMethods.getLedUseNonThorlabsLed(handle, out useNonThorlabsLed);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to specify whether the LED is controlled by front panel potentiometer, or software interface, or analog interface (Lemo connector).
		/// </summary>
		/// <param name="Led_Current_Setpoint_Source">LED Current Setpoint source. See TLUP_LED_CURRENT_SOURCE for more information about available LED current sources.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_setCurrentSetpointSource driver function.</returns>
		public Int32 Led_SetCurrentSetpointSource(TLUP_LED_CURRENT_SOURCE Led_Current_Setpoint_Source)
        {
			// The source decides which input sets the LED current, so a setpoint written through
			// Led_SetCurrentSetpoint may not be the one in effect.
			Int32 returnValue = NativeMethods.setLedCurrentSetpointSource(handle, (UInt16) Led_Current_Setpoint_Source);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to check whether the LED current setpoint is controlled by front panel potentiometer, or software interface, or analog interface (Lemo connector).
		/// </summary>
		/// <param name="Led_Current_Setpoint_Source">Returns the LED Current Setpoint source. See TLUP_LED_CURRENT_SOURCE for more information about available LED current sources.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_Led_getCurrentSetpointSource driver function.</returns>
		public Int32 Led_GetCurrentSetpointSource(out TLUP_LED_CURRENT_SOURCE Led_Current_Setpoint_Source)
        {
			UInt16 _Led_Current_Setpoint_Source;
			Int32 returnValue = NativeMethods.getLedCurrentSetpointSource(handle, out _Led_Current_Setpoint_Source);
			Led_Current_Setpoint_Source = (TLUP_LED_CURRENT_SOURCE) _Led_Current_Setpoint_Source;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the maximum TLUP TEC current limit value in Ampere.
		/// </summary>
		/// <param name="TEC_Current_Limit">TEC Current limit in Ampere.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecCurrLimit driver function.</returns>
		public Int32 SetTecCurrLimit(Double TEC_Current_Limit)
        {
			// Amperes here, unlike the LED setters, which take milliamperes.
			Int32 returnValue = NativeMethods.setTecCurrLimit(handle, TEC_Current_Limit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the current set point value for the TLUP TEC maximum current limit value in Ampere. 
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="TEC_Current_Limit">Returns the TEC Current limit in Ampere.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecCurrLimit driver function.</returns>
		public Int32 GetTecCurrLimit(TLUP_ATTR Attribute, out Double TEC_Current_Limit)
        {
			Int32 returnValue = NativeMethods.getTecCurrLimit(handle, (Int16) Attribute, out TEC_Current_Limit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the maximum TLUP TEC voltage limit value in Volt. 
		/// </summary>
		/// <param name="TEC_Voltage_Limit">TEC Voltage limit in Volt</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecVoltLimit driver function.</returns>
		public Int32 SetTecVoltLimit(Double TEC_Voltage_Limit)
        {
			Int32 returnValue = NativeMethods.setTecVoltLimit(handle, TEC_Voltage_Limit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the current set point value for the TLUP TEC maximum voltage limit value in Volt. 
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="TEC_Voltage_Limit">Returns the TEC Voltage limit in Volt</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecVoltLimit driver function.</returns>
		public Int32 GetTecVoltLimit(TLUP_ATTR Attribute, out Double TEC_Voltage_Limit)
        {
			Int32 returnValue = NativeMethods.getTecVoltLimit(handle, (Int16) Attribute, out TEC_Voltage_Limit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the target TLUP TEC temperature value.
		/// </summary>
		/// <param name="TEC_Temperature_Setpoint">The TEC Temperature Setpoint in Celsius/Kelvin or Fahrenheit.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecTempSetpoint driver function.</returns>
		public Int32 SetTecTempSetpoint(Double TEC_Temperature_Setpoint)
        {
			// The setpoint is read in the temperature unit selected on the device, so match it to
			// GetTemperatureUnit before sending a number.
			Int32 returnValue = NativeMethods.setTecTempSetpoint(handle, TEC_Temperature_Setpoint);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the target TLUP TEC temperature value.
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="TEC_Temperature_Setpoint">Returns the TEC Temperature Setpoint in Celsius/Kelvin or Fahrenheit.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecTempSetpoint driver function.</returns>
		public Int32 GetTecTempSetpoint(TLUP_ATTR Attribute, out Double TEC_Temperature_Setpoint)
        {
			Int32 returnValue = NativeMethods.getTecTempSetpoint(handle, (Int16) Attribute, out TEC_Temperature_Setpoint);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the TLUP TEC current limit value in Ampere. 
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="TEC_Current">Current in Ampere.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecCurrent driver function.</returns>
		public Int32 GetTecCurrent(TLUP_ATTR Attribute, out Double TEC_Current)
        {
			Int32 returnValue = NativeMethods.getTecCurrent(handle, (Int16) Attribute, out TEC_Current);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the TLUP TEC voltage limit value in Volt. 
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="TEC_Voltage">Voltage in Volt.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecVoltage driver function.</returns>
		public Int32 GetTecVoltage(TLUP_ATTR Attribute, out Double TEC_Voltage)
        {
			Int32 returnValue = NativeMethods.getTecVoltage(handle, (Int16) Attribute, out TEC_Voltage);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the PID coefficients of the TLUP digital TEC controller.
		/// </summary>
		/// <param name="P_Share">Proportional share of PID coefficient (0..1).</param>
		/// <param name="I_Share">Integral share of PID coefficient (0..1).</param>
		/// <param name="D_Share">Derivative share of PID coefficient (0..1).</param>
		/// <param name="Period">The PID execution period in seconds (0.2,1,4).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecPidParams driver function.</returns>
		public Int32 SetTecPidParams(Double P_Share, Double I_Share, Double D_Share, Double Period)
        {
			// Shares are documented as 0 to 1 and Period as 0.2, 1 or 4 seconds; nothing here
			// validates them.
			Int32 returnValue = NativeMethods.setTecPidParams(handle, P_Share, I_Share, D_Share, Period);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the PID coefficients of the TLUP digital TEC controller.
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="P_Share">Proportional share of PID coefficient (0..1).</param>
		/// <param name="I_Share">Integral share of PID coefficient (0..1).</param>
		/// <param name="D_Share">Derivative share of PID coefficient (0..1).</param>
		/// <param name="Period">The PID execution period in seconds (0.2,1,4).</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecPidParams driver function.</returns>
		public Int32 GetTecPidParams(TLUP_ATTR Attribute, out Double P_Share, out Double I_Share, out Double D_Share, out Double Period)
        {
			Int32 returnValue = NativeMethods.getTecPidParams(handle, (Int16) Attribute, out P_Share, out I_Share, out D_Share, out Period);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the critical gain (P-value) and the oscillation period (reciprocal of critical frequency). Period unit is seconds.
		/// </summary>
		/// <param name="P_Crit">The critical gain(P-value )</param>
		/// <param name="T_Crit">Reciprocal of critical frequency</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecCriticalGainAndOscillationPeriod driver function.</returns>
		public Int32 SetTecCriticalGainAndOscillationPeriod(Double P_Crit, Double T_Crit)
        {
			// T_Crit is the reciprocal of the critical frequency: an oscillation at 0.05 Hz gives
			// T_Crit = 20 s.
			Int32 returnValue = NativeMethods.setTecCritGainAndOscillationPeriod(handle, P_Crit, T_Crit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the critical gain (P-value) and the oscillation period (reciprocal of critical frequency). Period unit is seconds.
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="P_Crit">The critical gain(P-value )</param>
		/// <param name="T_Crit">Reciprocal of critical frequency</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecCriticalGainAndOscillationPeriod driver function.</returns>
		public Int32 GetTecCriticalGainAndOscillationPeriod(TLUP_ATTR Attribute, out Double P_Crit, out Double T_Crit)
        {
			Int32 returnValue = NativeMethods.getTecCritGainAndOscillationPeriod(handle, (Int16) Attribute, out P_Crit, out T_Crit);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the value of the TLUP protection window. 
		/// The TEC process stops as soon as the TEC temperature exceeds the protection window for the protection delay time.
		/// </summary>
		/// <param name="Temperature_Window">Deviation from target temperature (+/- Temperature_Window) triggers temperature protection.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecTempProtWindow driver function.</returns>
		public Int32 SetTecTempProtWindow(Double Temperature_Window)
        {
			// The window is symmetric around the setpoint: setpoint 25 with window 2 allows 23 to
			// 27. Staying outside that band longer than the protection delay stops the TEC.
			Int32 returnValue = NativeMethods.setTecTempProtWindow(handle, Temperature_Window);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the value of the TLUP protection window. 
		/// The TEC process stops as soon as the TEC temperature exceeds the protection window for the protection delay time.
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="Temperature_Window">Deviation from target temperature (+/- Temperature_Window)</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecTempProtWindow driver function.</returns>
		public Int32 GetTecTempProtWindow(TLUP_ATTR Attribute, out Double Temperature_Window)
        {
			Int32 returnValue = NativeMethods.getTecTempProtWindow(handle, (Int16) Attribute, out Temperature_Window);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the protection delay as the time in seconds within which the temperature measurement should be within the set temperature protection window. 
		/// The TEC process stops as soon as the protection delay is exceeded.
		/// </summary>
		/// <param name="Protection_Delay">Time in seconds</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecTempProtDelay driver function.</returns>
		public Int32 SetTecTempProtDelay(Double Protection_Delay)
        {
			// Seconds. Together with the protection window this decides when the TEC process
			// stops.
			Int32 returnValue = NativeMethods.setTecTempProtDelay(handle, Protection_Delay);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the protection delay as the time in seconds within which the temperature measurement should be within the set temperature protection window. 
		/// The TEC process stops as soon as the protection delay is exceeded.
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="Protection_Delay">Time in seconds</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecTempProtDelay driver function.</returns>
		public Int32 GetTecTempProtDelay(TLUP_ATTR Attribute, out Double Protection_Delay)
        {
			Int32 returnValue = NativeMethods.getTecTempProtDelay(handle, (Int16) Attribute, out Protection_Delay);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the TLUP TEC safety mask.
		/// </summary>
		/// <param name="Safety_Mask">Little endian</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecSafetyMask driver function.</returns>
		public Int32 SetTecSafetyMask(TLUP_TEC_SAFETY_MASK_FLAGS Safety_Mask)
        {
			// Flags combine by bitwise OR and reach the driver as one UInt32.
			Int32 returnValue = NativeMethods.setTecSafetyMask(handle, (UInt32) Safety_Mask);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the TLUP TEC safety mask.
		/// </summary>
		/// <param name="Attribute">(TLUP_ATTR_SETTING_ACTUAL)</param>
		/// <param name="Safety_Mask">Little endian</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecSafetyMask driver function.</returns>
		public Int32 GetTecSafetyMask(TLUP_ATTR Attribute, out TLUP_TEC_SAFETY_MASK_FLAGS Safety_Mask)
        {
			UInt32 _Safety_Mask;
			Int32 returnValue = NativeMethods.getTecSafetyMask(handle, (Int16) Attribute, out _Safety_Mask);
			// Bits with no named flag survive the cast, so test individual flags with masks rather
			// than comparing the whole value with ==.
			Safety_Mask = (TLUP_TEC_SAFETY_MASK_FLAGS) _Safety_Mask;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the TLUP TEC current polarity setting.
		/// </summary>
		/// <param name="polarity">False : positive current heats the TEC</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTecPolarity driver function.</returns>
		public Int32 GetTecPolarity(out Boolean polarity)
        {
			// Per the doc, false means positive current heats and true means positive current
			// cools.
			Int32 returnValue = NativeMethods.getTecPolarity(handle, out polarity);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the TLUP TEC current polarity setting.
		/// </summary>
		/// <param name="polarity">True : positive current cools the TEC</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTecPolarity driver function.</returns>
		public Int32 SetTecPolarity(Boolean polarity)
        {
			Int32 returnValue = NativeMethods.setTecPolarity(handle, polarity);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to clear tec error if a error has occured
		/// </summary>
		/// <returns>Returns the unaltered call to the corresponding TLUP_clearTecError driver function.</returns>
		public Int32 ClearTecError() {
			// The status of the clear call itself is tested, so a rejected clear can throw under
			// ThrowErrorsAsException.
			Int32 returnValue = NativeMethods.clearTecError(handle);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this to select the sensor type configuration.
		/// </summary>
		/// <param name="Temperatur_Sensor_Configuration">Use this to select the thermistor sensor configuration. See TLUP_TEMP_SOURCE for more information.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTempSensConfig driver function.</returns>
		public Int32 SetTempSensConfig(TLUP_TEMP_SOURCE Temperatur_Sensor_Configuration)
        {
			Int32 returnValue = NativeMethods.setTempSensConfig(handle, (UInt16) Temperatur_Sensor_Configuration);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the sensor type configuration.
		/// </summary>
		/// <param name="Temperatur_Sensor_Configuration">Returns the selected thermistor sensor configuration. See TLUP_TEMP_SOURCE for more information.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTempSensConfiguration driver function.</returns>
		public Int32 GetTempSensConfiguration(out TLUP_TEMP_SOURCE Temperatur_Sensor_Configuration)
        {
			UInt16 _Temperatur_Sensor_Configuration;
			Int32 returnValue = NativeMethods.getTempSensConfig(handle, out _Temperatur_Sensor_Configuration);
			Temperatur_Sensor_Configuration = (TLUP_TEMP_SOURCE) _Temperatur_Sensor_Configuration;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to calculate from exponential SHH parameters the Steinhart Hart Parameters (A-F).
        /// The temperature t0 and resistance r0 are only relevant for the temperature characteristic and needed for the calculation of the SHH parameters.
		/// </summary>
		/// <param name="t0">Temperature in respect to resistance r0, e.g. 25°C = 298.15K</param>
		/// <param name="r0">Resistance in respect to temperature t0</param>
		/// <param name="beta">Exponential beta for r0 only temperature value in Kelvin!</param>
		/// <param name="Steinhart_Hart_Param_A">The Steinhart Hart Parameter A (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_B">The Steinhart Hart Parameter B (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_C">The Steinhart Hart Parameter C (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_D">The Steinhart Hart Parameter D (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_E">The Steinhart Hart Parameter E (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_F">The Steinhart Hart Parameter F (the parameter for a sensor with different temperatures)</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_convertExponentialParameterToSteinhartHartParameter driver function.</returns>
		public Int32 ConvertExponentialParameterToSteinhartHartParameter(Double t0, Double r0, Double beta, out Double Steinhart_Hart_Param_A, out Double Steinhart_Hart_Param_B, out Double Steinhart_Hart_Param_C, out Double Steinhart_Hart_Param_D, out Double Steinhart_Hart_Param_E, out Double Steinhart_Hart_Param_F)
        {
			// t0 must be in kelvin: 25 °C is 298.15 K. The six results are usable only when the
			// returned status reports success.
			Int32 returnValue = NativeMethods.convertExponentialParameterToSteinhartHartParameter(handle, t0, r0, beta, out Steinhart_Hart_Param_A, out Steinhart_Hart_Param_B, out Steinhart_Hart_Param_C, out Steinhart_Hart_Param_D, out Steinhart_Hart_Param_E, out Steinhart_Hart_Param_F);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to calculate setting ranges from Steinhart Hart Parameters.
		/// </summary>
		/// <param name="Steinhart_Hart_Param_A">The Steinhart Hart Parameter A (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_B">The Steinhart Hart Parameter B (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_C">The Steinhart Hart Parameter C (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_D">The Steinhart Hart Parameter D (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_E">The Steinhart Hart Parameter E (the parameter for a sensor with different temperatures)</param>
		/// <param name="Steinhart_Hart_Param_F">The Steinhart Hart Parameter F (the parameter for a sensor with different temperatures)</param>
		/// <param name="tempRangesMin">Returns the calculated Steinhart-Hart Min Temperatures in a array with 7 entries.</param>
		/// <param name="tempRangesMax">Returns the calculated Steinhart-Hart Max Temperatures in a array with 7 entries.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTemperatureRangesSHH driver function.</returns>
		public Int32 GetTemperatureRangesSHH(Double Steinhart_Hart_Param_A, Double Steinhart_Hart_Param_B, Double Steinhart_Hart_Param_C, Double Steinhart_Hart_Param_D, Double Steinhart_Hart_Param_E, Double Steinhart_Hart_Param_F, [In, Out] Double[] tempRangesMin, [In, Out] Double[] tempRangesMax)
        {
			// Both arrays are documented at 7 entries each and are passed without a length check.
			// [In, Out] carries the driver's writes back to the caller.
			Int32 returnValue = NativeMethods.getTemperatureRangesSHH(handle, Steinhart_Hart_Param_A, Steinhart_Hart_Param_B, Steinhart_Hart_Param_C, Steinhart_Hart_Param_D, Steinhart_Hart_Param_E, Steinhart_Hart_Param_F, tempRangesMin, tempRangesMax);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set a Steinhart Hart parameters for a specified sensor input and calibration range.
		/// </summary>
		/// <param name="Number_Of_Hardware_Channel">Physical channel (range in TLUP_MAX_PHYS_CHANNELS_204) </param>
		/// <param name="Temperature_Range">Temperature range for the thermistor configuration.</param>
		/// <param name="Steinhart_Hart_Param_A">Steinhart-Hart-Paremter A</param>
		/// <param name="Steinhart_Hart_Param_B">Steinhart-Hart-Paremter B</param>
		/// <param name="Steinhart_Hart_Param_C">Steinhart-Hart-Paremter C </param>
		/// <param name="Steinhart_Hart_Param_D">Steinhart-Hart-Paremter D</param>
		/// <param name="Steinhart_Hart_Param_E">Steinhart-Hart-Paremter E</param>
		/// <param name="Steinhart_Hart_Param_F">Steinhart-Hart-Paremter F</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setThermSensConfig driver function.</returns>
		public Int32 SetThermSensConfiguration(UInt16 Number_Of_Hardware_Channel, TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE Temperature_Range, Double Steinhart_Hart_Param_A, Double Steinhart_Hart_Param_B, Double Steinhart_Hart_Param_C, Double Steinhart_Hart_Param_D, Double Steinhart_Hart_Param_E, Double Steinhart_Hart_Param_F)
        {
			// The range is cast to UInt16, and the six parameters go to the driver in order A to
			// F.
			Int32 returnValue = NativeMethods.setThermSensConfig(handle, Number_Of_Hardware_Channel, (UInt16) Temperature_Range, Steinhart_Hart_Param_A, Steinhart_Hart_Param_B, Steinhart_Hart_Param_C, Steinhart_Hart_Param_D, Steinhart_Hart_Param_E, Steinhart_Hart_Param_F);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the Steinhart Hart parameters for a specified sensor input and calibration range.
		/// </summary>
		/// <param name="Number_Of_Hardware_Channel">Physical channel (range in TLUP_MAX_PHYS_CHANNELS_204) </param>
		/// <param name="Temperature_Range">Returns the temperature range for the thermistor configuration.</param>
		/// <param name="Steinhart_Hart_Param_A">Returns the Steinhart-Hart-Paremter A</param>
		/// <param name="Steinhart_Hart_Param_B">Returns the Steinhart-Hart-Paremter B</param>
		/// <param name="Steinhart_Hart_Param_C">Returns the Steinhart-Hart-Paremter C </param>
		/// <param name="Steinhart_Hart_Param_D">Returns the Steinhart-Hart-Paremter D</param>
		/// <param name="Steinhart_Hart_Param_E">Returns the Steinhart-Hart-Paremter E</param>
		/// <param name="Steinhart_Hart_Param_F">Returns the Steinhart-Hart-Paremter F</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getThermSensConfig driver function.</returns>
		public Int32 GetThermSensConfiguration(UInt16 Number_Of_Hardware_Channel, out TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE Temperature_Range, out Double Steinhart_Hart_Param_A, out Double Steinhart_Hart_Param_B, out Double Steinhart_Hart_Param_C, out Double Steinhart_Hart_Param_D, out Double Steinhart_Hart_Param_E, out Double Steinhart_Hart_Param_F)
        {
			UInt16 _Temperature_Range;
			Int32 returnValue = NativeMethods.getThermSensConfig(handle, Number_Of_Hardware_Channel, out _Temperature_Range, out Steinhart_Hart_Param_A, out Steinhart_Hart_Param_B, out Steinhart_Hart_Param_C, out Steinhart_Hart_Param_D, out Steinhart_Hart_Param_E, out Steinhart_Hart_Param_F);
			// Cast without validation, like the other enum getters.
			Temperature_Range = (TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE) _Temperature_Range;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set a RTD configuration for a specified input channel.
        /// This function covers standard IEC 751 platinum resistance sensors.
        /// There are other function to configure NTC and TC Sensors.
		/// </summary>
		/// <param name="Number_Of_Hardware_Channel">Physical channel as specified by physical device.</param>
		/// <param name="RTD_Type">RTD type of connected sensor.</param>
		/// <param name="Curve_Type">RTD curve type of connected sensor.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setRtdSensConfig driver function.</returns>
		public Int32 SetRtdSensorConfiguration(UInt16 Number_Of_Hardware_Channel, TLUP_TEMP_RTD_TYPE RTD_Type, TLUP_TEMP_RTD_CURVE Curve_Type)
        {
			// Both enums are cast to UInt16 without range checks.
			Int32 returnValue = NativeMethods.setRtdSensConfig(handle, Number_Of_Hardware_Channel, (UInt16) RTD_Type, (UInt16) Curve_Type);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the RTD configuration for a specified input channel.
		/// </summary>
		/// <param name="Number_Of_Hardware_Channel">Physical channel as specified by physical device.</param>
		/// <param name="RTD_Type">Returns the RTD type of connected sensor.</param>
		/// <param name="Curve_Type">Returns the RTD curve type of connected sensor.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getRtdSensConfig driver function.</returns>
		public Int32 GetRtdSensorConfiguration(UInt16 Number_Of_Hardware_Channel, out TLUP_TEMP_RTD_TYPE RTD_Type, out TLUP_TEMP_RTD_CURVE Curve_Type)
        {
			UInt16 _RTD_Type;
			UInt16 _Curve_Type;
			Int32 returnValue = NativeMethods.getRtdSensConfig(handle, Number_Of_Hardware_Channel, out _RTD_Type, out _Curve_Type);
			RTD_Type = (TLUP_TEMP_RTD_TYPE) _RTD_Type;
			// Both raw values are cast without validation.
			Curve_Type = (TLUP_TEMP_RTD_CURVE) _Curve_Type;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set a thermo couple configuration for a specified input channel.
		/// Following types are supported
		/// B : 0
        /// E : 1
        /// J : 2
        /// K : 3
        /// L : 4
        /// N : 5
        /// R : 6
        /// S : 7
        /// T : 8
        /// U : 9
 		/// </summary>
		/// <param name="Number_Of_Hardware_Channel">Physical channel as specified by physical device.</param>
		/// <param name="TC_Type">Type of connected thermo couple sensor.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTcSensConfig driver function.</returns>
		public Int32 SetTcSensConfig(UInt16 Number_Of_Hardware_Channel, TLUP_TEMP_TC_TYPE TC_Type)
        {
			// The numeric value follows the table above: K is 3, T is 8.
			Int32 returnValue = NativeMethods.setTcSensConfig(handle, Number_Of_Hardware_Channel, (UInt16) TC_Type);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the thermo couple configuration for a specified input channel.
		/// </summary>
		/// <param name="Number_Of_Hardware_Channel">Physical channel as specified by physical device.</param>
		/// <param name="TC_Type">Returns the connected thermo couple sensor.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTcSensConfig driver function.</returns>
		public Int32 GetTcSensConfig(UInt16 Number_Of_Hardware_Channel, out TLUP_TEMP_TC_TYPE TC_Type)
        {
			UInt16 _TC_Type;
			Int32 returnValue = NativeMethods.getTcSensConfig(handle, Number_Of_Hardware_Channel, out _TC_Type);
			TC_Type = (TLUP_TEMP_TC_TYPE) _TC_Type;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this command to set a list of physical channels to be measured.
		/// </summary>
		/// <param name="Channel_List">The unused list items are changed to 255. The maximum list size is 8. See also TLUP_MAX_PHY_CHANNELS.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setMeasChanList driver function.</returns>
		public Int32 SetMeasChanList([In, Out] Byte[] Channel_List)
        {
			// Neither the length nor the contents are checked here. By the documented layout,
			// measuring channels 1 and 3 means {1, 3, 255, 255, 255, 255, 255, 255}: eight
			// entries, unused ones 255. [In, Out] lets changes the driver makes to the array reach
			// the caller.
			Int32 returnValue = NativeMethods.setMeasChanList(handle, Channel_List);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this to get the channel list of physical channels to be measured.
		/// </summary>
		/// <param name="Channel_List">The unused list items are changed to 255. The maximum list size is 8. See also TLUP_MAX_PHY_CHANNELS.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getMeasChanList driver function.</returns>
		public Int32 GetMeasChanList([In, Out] Byte[] Channel_List)
        {
			// Pass an array of MaxChannelListLength (8) bytes; unused slots come back as 255.
			Int32 returnValue = NativeMethods.getMeasChanList(handle, Channel_List);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to calculate temperature offsets by a given temperature setpoint value in the TLUP 
        /// temperature unit for all 8 TLUP input channels.
		/// </summary>
		/// <param name="Temperature_Setpoint">Calibration temperature (e.g. 0°C or 22.35°C)</param>
		/// <param name="Temperature_Measured">Measured temperatures in the TLUP 
        /// temperature unit for all 8 TLUP input channels (TLUP_MAX_PHYS_CHANNELS)</param>
		/// <param name="Temperature_Offsets">Returns the calculated Temperature Offsets in a array</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_calcTempOffsets driver function.</returns>
		public Int32 CalculateTemperatureOffsets(Double Temperature_Setpoint, [In, Out] Double[] Temperature_Measured, [In, Out] Double[] Temperature_Offsets)
        {
			// Both arrays are documented at eight entries, one per input channel, in the current
			// temperature unit.
			Int32 returnValue = NativeMethods.calcTempOffsets(handle, Temperature_Setpoint, Temperature_Measured, Temperature_Offsets);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set temperature offsets for all 8 TLUP input channels.
		/// </summary>
		/// <param name="Temperature_Offsets">Temperature offsets in a array a side of 8 (TLUP_MAX_PHYS_CHANNELS)</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTempOffsets driver function.</returns>
		public Int32 SetTemperatureOffsets([In, Out] Double[] Temperature_Offsets)
        {
			// Eight entries, one per input channel.
			Int32 returnValue = NativeMethods.setTempOffsets(handle, Temperature_Offsets);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read temperature offsets for all 8 TLUP input channels.
		/// </summary>
		/// <param name="Temperature_Offsets">Returns the temperature offsets in a array a side of 8 (TLUP_MAX_PHYS_CHANNELS)</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTempOffsets driver function.</returns>
		public Int32 GetTemperatureOffsets([In, Out] Double[] Temperature_Offsets)
        {
			// Pass eight doubles; the driver fills them in place.
			Int32 returnValue = NativeMethods.getTempOffsets(handle, Temperature_Offsets);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to get the number of temperature data sets available.
		/// </summary>
		/// <param name="Data_Sets_Count">Returns the number of measurement Ranges.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getNumDataSets driver function.</returns>
		public Int32 GetNumDataSets(out UInt16 Data_Sets_Count)
        {
			// A count of N allows dataset numbers 0 to N−1 in SelectCurrentDataSet. A count of 0
			// leaves no valid number.
			Int32 returnValue = NativeMethods.getNumDatasets(handle, out Data_Sets_Count); 
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to delete a certain data set. You can not 
        /// delete a running data set. Only datasets in state*=TLUP_TEMP_AQUISITION_STATE_ERROR/FINISHED * or * TLUP_TEMP_AQUISITION_STATE_STOPPED * can be deleted. 
        /// The oldest dataset  can be deleted.
		/// </summary>
		/// <param name="DataSet_Delete">Use this to select what to delete. See TLUP_TEMP_DATA_DELETE for more information.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_deleteDataset driver function.</returns>
		public Int32 DeleteDataSet(TLUP_TEMP_DATA_DELETE DataSet_Delete)
        {
			// Running datasets cannot be deleted; per the doc only finished, error or stopped ones
			// can.
			Int32 returnValue = NativeMethods.deleteDataset(handle, (UInt16) DataSet_Delete);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to select the current dataset in the list of existing datasets. In order to change it e.g. 
        /// new datasets become available or old ones are deleted or the values are changed.
		/// </summary>
		/// <param name="DataSet_No">Data set number. The valid range of values depends on the return value of TLUP_getNumDataSets. Minimum=0 Maximum= TLUP_getNumDataSets - 1 ... In this case 0 is the oldest data set and (TLUP_getNumDataSets - 1) is the last data set.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_selectCurrDataset driver function.</returns>
		public Int32 SelectCurrentDataSet(UInt16 DataSet_No)
        {
			// With 5 datasets the valid numbers are 0 (oldest) to 4 (newest). Every Curr getter
			// below reads from the dataset selected here.
			Int32 returnValue = NativeMethods.selectCurrDataset(handle, DataSet_No);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the number of the currently selected dataset.
		/// </summary>
		/// <param name="DataSet_No">Data set number. The valid range of values depends on the return value of TLUP_getNumDataSets. Minimum=0 Maximum= TLUP_getNumDataSets - 1 ... In this case 0 is the oldest data set and (TLUP_getNumDataSets - 1) is the last data set.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_selectedCurrDataset driver function.</returns>
		public Int32 SelectedCurrentDataSet(out UInt16 DataSet_No)
        {
			Int32 returnValue = NativeMethods.selectedCurrDataset(handle, out DataSet_No); 
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the operation state of the current selected dataset.
		/// </summary>
		/// <param name="Run_State_of_Current_Data_Set">Returns the select data set state. See TLUP_TEMP_DATA_AQUISITION_STATE for more information.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getRunStateCurrDataset driver function.</returns>
		public Int32 GetRunStateCurrDataSet(out TLUP_TEMP_DATA_AQUISITION_STATE Run_State_of_Current_Data_Set)
        {
			UInt16 _Run_State_of_Current_Data_Set;
			Int32 returnValue = NativeMethods.getRunStateCurrDataset(handle, out _Run_State_of_Current_Data_Set);
			// Cast without validation, like the other enum getters.
			Run_State_of_Current_Data_Set = (TLUP_TEMP_DATA_AQUISITION_STATE) _Run_State_of_Current_Data_Set;
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the name of the currently selected dataset.
		/// </summary>
		/// <param name="Name_of_the_current_Data_Set">Returns the name of the selected data set.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getNameCurrDataset driver function.</returns>
		public Int32 GetNameCurrDataSet(StringBuilder Name_of_the_current_Data_Set)
        {
			Int32 returnValue = NativeMethods.getNameCurrDataset(handle, Name_of_the_current_Data_Set);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the start time of the currently selected dataset.
		/// </summary>
		/// <param name="Year">This is the reference for the year value. The return value will use the year format YYYY and will be e.g. '2013'.</param>
		/// <param name="Month">This is the reference for the month value.  The month number will be one based. That means e.g.: ''5' for May, '12' for December.</param>
		/// <param name="Day">This is the reference for the day value.</param>
		/// <param name="Hour">This is the reference for the hour value.</param>
		/// <param name="Minute">This is the reference for the minute value.</param>
		/// <param name="Second">This is the reference for the second value.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getStartTimeCurrDataset driver function.</returns>
		public Int32 GetStartTimeCurrDataSet(out UInt16 Year, out UInt16 Month, out UInt16 Day, out UInt16 Hour, out UInt16 Minute, out UInt16 Second)
        {
			Int32 returnValue = NativeMethods.getStartTimeCurrDataset(handle, out Year, out Month, out Day, out Hour, out Minute, out Second);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the number of measured values per channel in the currently selected dataset. Corresponds to the number of rows in the currently selected dataset.
		/// </summary>
		/// <param name="Data_Rows">Returns the number of measured values per channel.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getRowCountCurrDataset driver function.</returns>
		public Int32 GetRowCountCurrDataset(out UInt16 Data_Rows)
        {
			// One row holds one value per measured channel, so this is the length a column array
			// needs.
			Int32 returnValue = NativeMethods.getRowCountCurrDataset(handle, out Data_Rows); 
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the number of measured channels in the currently selected dataset (corresponds to the number of columns in the currently selected dataset).
		/// </summary>
		/// <param name="Data_Columns">Returns the number of measured channels.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getColumnCountCurrDataset driver function.</returns>
		public Int32 GetColumnCountCurrDataset(out UInt32 Data_Columns)
        {
			// One column per measured channel of the selected dataset.
			Int32 returnValue = NativeMethods.getColumnCountCurrDataset(handle, out Data_Columns);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this command to read the time interval in ms between two temperature measurements in the currently selected dataset.
		/// </summary>
		/// <param name="Measurement_Interval">Returns the time between two measurements in ms.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTimeDistCurrDataset driver function.</returns>
		public Int32 GetTimeDistCurrDataset(out UInt32 Measurement_Interval)
        {
			// Milliseconds: 1000 means one sample per second.
			Int32 returnValue = NativeMethods.getTimeDistCurrDataset(handle, out Measurement_Interval);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read out the sensor input configuration for a specific dataset.
		/// </summary>
		/// <param name="Sensor_Configuration">Returns the sensor configuration of a dataset.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getSensConfigCurrDataset driver function.</returns>
		public Int32 GetSensConfigCurrDataset(out TLUP_TEMP_SOURCE Sensor_Configuration)
        {
			UInt16 _Sensor_Configuration;
			Int32 returnValue = NativeMethods.getSensConfigCurrDataset(handle, out _Sensor_Configuration);
			NativeMethods.TestForError(handle, returnValue);
			// Here the enum conversion follows the error check, the reverse of the other getters.
			// With exceptions enabled, a failing call throws before anything is converted. Either
			// way the raw value is cast without validation.
			Sensor_Configuration = (TLUP_TEMP_SOURCE) _Sensor_Configuration;
			return returnValue;
		}

		/// <summary>
		/// Use this function to return the physical channel list of a specific dataset.
		/// </summary>
		/// <param name="Measurement_Channels_List">Returns the measurement channel list of a dataset.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_GetMeasChanListCurrDataset driver function.</returns>
		public Int32 GetMeasChanListCurrDataset([In, Out] Byte[] Measurement_Channels_List)
        {
			// The caller sizes the array; the length is not checked here.
			Int32 returnValue = NativeMethods.getMeasChanListCurrDataset(handle, Measurement_Channels_List);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to return a single value of a specific dataset.
		/// </summary>
		/// <param name="Column_No">Returns the column measured value of a measured channel. Allowed range is 0 to physical channel count pf physical device.</param>
		/// <param name="Row_No">Returns the row measured value of a measured channel.</param>
		/// <param name="Measurement_Value">Returns the measurement value of a dataset.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getSingleValCurrDataset driver function.</returns>
		public Int32 GetSingleValCurrDataset(Int32 Column_No, Byte Row_No, out Double Measurement_Value)
        {
			// Row_No is a Byte, so this method can address rows 0 to 255 only, while
			// GetRowCountCurrDataset reports a UInt16 count up to 65535. Column_No is a signed
			// Int32 and is passed on without a range check.
			Int32 returnValue = NativeMethods.getSingleValCurrDataset(handle, Column_No, Row_No, out Measurement_Value);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to return a measurement value array of a specific dataset column.
		/// </summary>
		/// <param name="Column_No">Returns the column measured value of a measured channel. Allowed range is 0 to physical channel count pf physical device.</param>
		/// <param name="Measurement_Values">Returns the measurement value array of a dataset.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getAllValCurrDataset driver function.</returns>
		public Int32 GetAllValCurrDataset(Int32 Column_No, Double[] Measurement_Values)
        {
			// No length goes to the driver, so the array must hold the whole column: the row count
			// from GetRowCountCurrDataset for the selected dataset.
			Int32 returnValue = NativeMethods.getAllValCurrDataset(handle, Column_No, Measurement_Values);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set a name for the next temperature measurement data set.
		/// </summary>
		/// <param name="Name">The string to be set as name for the dataset. Maximum length: 80</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setNameNextDataset driver function.</returns>
		public Int32 SetNameNextDataSet(String Name)
        {
			// At most StringLengthDataSetName (80) characters. The name applies to the dataset
			// recorded next, not the selected one.
			Int32 returnValue = NativeMethods.setNameNextDataset(handle, Name);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the name of the next temperature measurement data set.
		/// </summary>
		/// <param name="Name">Returns the name for the dataset. Maximum length: 80</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getNameNextDataset driver function.</returns>
		public Int32 GetNameNextDataSet(StringBuilder Name)
        {
			// Needs a StringBuilder of at least StringLengthDataSetName capacity.
			Int32 returnValue = NativeMethods.getNameNextDataset(handle, Name); 
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to set the intervall in milliseconds between two temperature measurements of the next temperature measurement data set.
		/// </summary>
		/// <param name="Measurement_Interval">The time between two measurements in ms.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_setTimeDistNextDataset driver function.</returns>
		public Int32 SetTimeDistNextDataSet(UInt32 Measurement_Interval)
        {
			// Milliseconds: 500 gives two samples per second in the next dataset.
			Int32 returnValue = NativeMethods.setTimeDistNextDataset(handle, Measurement_Interval);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to read the intervall in milliseconds between two temperature measurements of the next temperature measurement data set.
		/// </summary>
		/// <param name="Attr">The Attribute you would like to query.</param>
		/// <param name="Measurement_Interval">Returns the time between two measurements in ms.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getTimeDistNextDataset driver function.</returns>
		public Int32 GetTimeDistNextDataSet(TLUP_ATTR Attr, out UInt32 Measurement_Interval)
        {
			// Attr is cast to Int16, like the other attribute getters.
			Int32 returnValue = NativeMethods.getTimeDistNextDataset(handle, (Int16) Attr, out Measurement_Interval);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// This function queries the instrument's error queue. 
		/// </summary>
		/// <param name="Error_Code">Returns the error code read from the instrument's error queue.</param>
		/// <param name="Error_Message">Returns the error message that corresponds to the error code that this function returns</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_error_query driver function.</returns>
		public Int32 ErrorQuery(out Int32 Error_Code, StringBuilder Error_Message)
        {
			// Error_Code is the error read from the instrument's queue, apart from the returned
			// status of the query call itself.
			Int32 returnValue = NativeMethods.error_query(handle, out Error_Code, Error_Message);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Reset re-initializes the instrument to a known state.
		/// </summary>
		/// <returns>Returns the unaltered call to the corresponding TLUP_reset driver function.</returns>
		public Int32 Reset()
        {
			// Reset changes device settings, so values read earlier through the getters may no
			// longer apply.
			Int32 returnValue = NativeMethods.reset(handle);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// This function executes the instrument's self test and returns the result. 
		/// </summary>
		/// <param name="Self_Test_Result">Returns the the value 0 if the test passed. Any non-zero value indicates that the instrument failed self-test.</param>
		/// <param name="Self_Test_Message">Returns the self test result of the instrument. Refer to Self-Test Messages for interpretations</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_self_test driver function.</returns>
		public Int32 SelfTest(out Int16 Self_Test_Result, StringBuilder Self_Test_Message)
        {
			// Self_Test_Result 0 means the test passed; the returned Int32 only says whether the
			// call itself succeeded.
			Int32 returnValue = NativeMethods.self_test(handle, out Self_Test_Result, Self_Test_Message);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// This functions returns the driver and instrument revisions.
		/// </summary>
		/// <param name="Instrument_Driver_Revision">Returns the revision of the instrument driver.</param>
		/// <param name="Firmware_Revision">Returns the revision of the Firmware</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_revision_query driver function.</returns>
		public Int32 RevisionQuery(StringBuilder Instrument_Driver_Revision, StringBuilder Firmware_Revision)
        {
			// Both StringBuilders need capacity set by the caller.
			Int32 returnValue = NativeMethods.revision_query(handle, Instrument_Driver_Revision, Firmware_Revision);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// This function returns the identification data of the instrument.
		/// </summary>
		/// <param name="Manufacturer_Name">Returns the instrument manufacturer.</param>
		/// <param name="Device_Name">Returns the info about the device.</param>
		/// <param name="Serial_Number">Returns the serial number of the instrument</param>
		/// <param name="Firmware_Revision">Returns the revision of the Firmware</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_identificationQuery driver function.</returns>
		public Int32 IdentificationQuery(StringBuilder Manufacturer_Name, StringBuilder Device_Name, StringBuilder Serial_Number, StringBuilder Firmware_Revision)
        {
			// All four StringBuilders need capacity set by the caller.
			Int32 returnValue = NativeMethods.identificationQuery(handle, Manufacturer_Name, Device_Name, Serial_Number, Firmware_Revision);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		/// <summary>
		/// Use this function to get the last information messages or warnings about the calibration state.
		/// </summary>
		/// <param name="Message">Returns the last calibration message of the instrument.</param>
		/// <returns>Returns the unaltered call to the corresponding TLUP_getCalibrationMsg driver function.</returns>
		public Int32 GetCalibrationMsg(StringBuilder Message)
        {
			Int32 returnValue = NativeMethods.getCalibrationMsg(handle, Message);
			NativeMethods.TestForError(handle, returnValue);
			return returnValue;
		}

		#region IDispose pattern.

		/// <summary> IDispose pattern implementation </summary>
		public void Dispose() 
        {
			Dispose(true);
			// Once the session is closed the finalizer has nothing left to do, so it is suppressed
			// and Dispose(false) does not run again on the finalizer thread.
			GC.SuppressFinalize(this);
		}

		/// <summary> IDispose pattern implementation </summary>
		private void Dispose(Boolean disposing) 
        {
			// The guard makes Dispose idempotent, so close runs at most once even if Dispose is
			// called repeatedly and the finalizer also fires.
			if (!disposed) 
            {
				// Both paths close the session; the disposing flag is not consulted, because the
				// native session is the only resource and no managed objects are released.
				NativeMethods.close(handle);
                // The empty HandleRef makes Handle return IntPtr.Zero from now on. Any method
                // called after disposal passes a zero handle to the driver, not the closed one.
                handle = new HandleRef();
			}
			// Set even when nothing was open, so later Dispose calls do nothing.
			disposed = true;
		}

		/// <summary> IDispose pattern finalizer </summary>
		~TLUP()
        {
			// Runs only when Dispose was never called. The session then closes on the finalizer
			// thread at a time the GC chooses, not when the caller finished with the device.
			Dispose(false);
		}
		#endregion
	}
}
