using System;
using System.Runtime.InteropServices;
using System.Text;
using Thorlabs.TLUP_32.Interop.PInvoke;

namespace Thorlabs.TLUP_32.Interop
{
	/// <summary>
	/// Wrapper of the 32-bit TLUP driver, in the form of the 64-bit one. Every public method forwards
	/// to one native driver function, runs NativeMethods.TestForError on its status code and returns
	/// that code unchanged. With ThrowErrorsAsException off, callers must check the returned value.
	/// </summary>
	public class TLUP : IDisposable
	{
		protected HandleRef handle;

		#region Properties
		/// <summary>
		/// The default buffer size to pass when getting a string from the driver.
		/// </summary>
		public static Int32 BufferSize => NativeMethods.bufferSize;

		/// <summary>
		/// Capacity for texts of up to 512 characters, such as error messages.
		/// </summary>
		public static Int32 StringLength => NativeMethods.stringLength;

		/// <summary>
		/// Capacity for data set names.
		/// </summary>
		public static Int32 StringLengthDataSetName => NativeMethods.stringLengthDataSetName;

		/// <summary>
		/// Length of the channel-list arrays passed to SetMeasChanList and GetMeasChanList.
		/// </summary>
		public static Int32 MaxChannelListLength => NativeMethods.maxChannelListLength;

		/// <summary>
		/// If true, driver calls that return an error code throw an ExternalException. The flag is
		/// shared by every instance in the process.
		/// </summary>
		public bool ThrowErrorsAsException
		{
			get { return NativeMethods.throwErrorsAsException; }
			set { NativeMethods.throwErrorsAsException = value; }
		}

		/// <summary>
		/// Returns the session handle obtained from the constructor; IntPtr.Zero after Dispose.
		/// </summary>
		public IntPtr Handle => handle.Handle;
		#endregion //Properties

		#region Constructors
		private Boolean disposed = true;

		/// <summary>
		/// Creates a TLUP instance from an existing session handle and takes ownership of it.
		/// </summary>
		public TLUP(IntPtr instrumentHandle)
		{
			handle = new HandleRef(this, instrumentHandle);
			disposed = false;
		}

		/// <summary>
		/// Opens the instrument with the given VISA resource name.
		/// </summary>
		public TLUP(String resourceName, Boolean queryID, Boolean resetDevice)
		{
			IntPtr instrumentHandle;
			Int32 initCode = NativeMethods.init(resourceName, Convert.ToUInt16(queryID), Convert.ToUInt16(resetDevice), out instrumentHandle);
			handle = new HandleRef(this, instrumentHandle);
			NativeMethods.TestForError(handle, initCode);
			disposed = false;
		}
		#endregion //Constructors

		#region Resources and identification
		public Int32 FindResource(out UInt32 resourceCount)
			=> NativeMethods.TestForError(handle, NativeMethods.findRsrc(handle, out resourceCount));

		public Int32 GetResourceName(UInt32 idx, StringBuilder resourceName)
			=> NativeMethods.TestForError(handle, NativeMethods.getRsrcName(handle, idx, resourceName));

		public Int32 GetResourceInformation(UInt32 idx, StringBuilder modelName, StringBuilder serialNumber, StringBuilder manufacturer, out Boolean isAvailable)
		{
			UInt16 _isAvailable;
			Int32 returnValue = NativeMethods.getRsrcInfo(handle, idx, modelName, serialNumber, manufacturer, out _isAvailable);
			isAvailable = Convert.ToBoolean(_isAvailable);
			return NativeMethods.TestForError(handle, returnValue);
		}

		public Int32 IdentificationQuery(StringBuilder Manufacturer_Name, StringBuilder Device_Name, StringBuilder Serial_Number, StringBuilder Firmware_Revision)
			=> NativeMethods.TestForError(handle, NativeMethods.identificationQuery(handle, Manufacturer_Name, Device_Name, Serial_Number, Firmware_Revision));
		#endregion

		#region Common settings
		/// <summary>
		/// Selects the unit of every temperature read or written afterwards.
		/// </summary>
		public Int32 SetTemperatureUnit(TLUP_TEMP_UNIT temperatureUnit)
			=> NativeMethods.TestForError(handle, NativeMethods.setTempUnit(handle, (UInt16)temperatureUnit));

		public Int32 SetDateTime(UInt16 year, UInt16 month, UInt16 day, UInt16 hour, UInt16 minute, UInt16 second)
			=> NativeMethods.TestForError(handle, NativeMethods.setTimeAndDate(handle, year, month, day, hour, minute, second));

		public Int32 SaveToNVMEM(TLUP_SAVE_TO_NVMEM Group)
			=> NativeMethods.TestForError(handle, NativeMethods.saveToNVMEM(handle, (Int16)Group));
		#endregion

		#region TEC
		public Int32 MeasTecTemperature(out Double Tec_Temperature)
			=> NativeMethods.TestForError(handle, NativeMethods.measTecTemperature(handle, out Tec_Temperature));

		public Int32 MeasTecCurrent(out Double Tec_Current)
			=> NativeMethods.TestForError(handle, NativeMethods.measTecCurrent(handle, out Tec_Current));

		public Int32 MeasTecVoltage(out Double Tec_Voltage)
			=> NativeMethods.TestForError(handle, NativeMethods.measTecVoltage(handle, out Tec_Voltage));

		/// <summary>
		/// TEC current limit in Ampere.
		/// </summary>
		public Int32 SetTecCurrLimit(Double TEC_Current_Limit)
			=> NativeMethods.TestForError(handle, NativeMethods.setTecCurrLimit(handle, TEC_Current_Limit));

		public Int32 GetTecCurrLimit(TLUP_ATTR Attribute, out Double TEC_Current_Limit)
			=> NativeMethods.TestForError(handle, NativeMethods.getTecCurrLimit(handle, (Int16)Attribute, out TEC_Current_Limit));

		/// <summary>
		/// TEC voltage limit in Volt.
		/// </summary>
		public Int32 SetTecVoltLimit(Double TEC_Voltage_Limit)
			=> NativeMethods.TestForError(handle, NativeMethods.setTecVoltLimit(handle, TEC_Voltage_Limit));

		public Int32 GetTecVoltLimit(TLUP_ATTR Attribute, out Double TEC_Voltage_Limit)
			=> NativeMethods.TestForError(handle, NativeMethods.getTecVoltLimit(handle, (Int16)Attribute, out TEC_Voltage_Limit));

		/// <summary>
		/// Target TEC temperature in the selected temperature unit.
		/// </summary>
		public Int32 SetTecTempSetpoint(Double TEC_Temperature_Setpoint)
			=> NativeMethods.TestForError(handle, NativeMethods.setTecTempSetpoint(handle, TEC_Temperature_Setpoint));

		public Int32 GetTecTempSetpoint(TLUP_ATTR Attribute, out Double TEC_Temperature_Setpoint)
			=> NativeMethods.TestForError(handle, NativeMethods.getTecTempSetpoint(handle, (Int16)Attribute, out TEC_Temperature_Setpoint));

		/// <summary>
		/// PID shares (0..1) and the PID execution period in seconds.
		/// </summary>
		public Int32 SetTecPidParams(Double P_Share, Double I_Share, Double D_Share, Double Period)
			=> NativeMethods.TestForError(handle, NativeMethods.setTecPidParams(handle, P_Share, I_Share, D_Share, Period));

		public Int32 GetTecPidParams(TLUP_ATTR Attribute, out Double P_Share, out Double I_Share, out Double D_Share, out Double Period)
			=> NativeMethods.TestForError(handle, NativeMethods.getTecPidParams(handle, (Int16)Attribute, out P_Share, out I_Share, out D_Share, out Period));

		/// <summary>
		/// Critical gain (P value) and oscillation period in seconds.
		/// </summary>
		public Int32 SetTecCriticalGainAndOscillationPeriod(Double P_Crit, Double T_Crit)
			=> NativeMethods.TestForError(handle, NativeMethods.setTecCritGainAndOscillationPeriod(handle, P_Crit, T_Crit));

		public Int32 GetTecCriticalGainAndOscillationPeriod(TLUP_ATTR Attribute, out Double P_Crit, out Double T_Crit)
			=> NativeMethods.TestForError(handle, NativeMethods.getTecCritGainAndOscillationPeriod(handle, (Int16)Attribute, out P_Crit, out T_Crit));

		/// <summary>
		/// Deviation from the target temperature (+/- window) that triggers the protection.
		/// </summary>
		public Int32 SetTecTempProtWindow(Double Temperature_Window)
			=> NativeMethods.TestForError(handle, NativeMethods.setTecTempProtWindow(handle, Temperature_Window));

		public Int32 GetTecTempProtWindow(TLUP_ATTR Attribute, out Double Temperature_Window)
			=> NativeMethods.TestForError(handle, NativeMethods.getTecTempProtWindow(handle, (Int16)Attribute, out Temperature_Window));

		/// <summary>
		/// Protection delay in seconds.
		/// </summary>
		public Int32 SetTecTempProtDelay(Double Protection_Delay)
			=> NativeMethods.TestForError(handle, NativeMethods.setTecTempProtDelay(handle, Protection_Delay));

		public Int32 GetTecTempProtDelay(TLUP_ATTR Attribute, out Double Protection_Delay)
			=> NativeMethods.TestForError(handle, NativeMethods.getTecTempProtDelay(handle, (Int16)Attribute, out Protection_Delay));

		/// <summary>
		/// True: positive current cools the TEC; false: positive current heats it.
		/// </summary>
		public Int32 SetTecPolarity(Boolean polarity)
			=> NativeMethods.TestForError(handle, NativeMethods.setTecPolarity(handle, polarity));

		public Int32 GetTecPolarity(out Boolean polarity)
			=> NativeMethods.TestForError(handle, NativeMethods.getTecPolarity(handle, out polarity));
		#endregion

		#region Temperature measurement
		/// <summary>
		/// Reads one physical channel (1 to 8) in the selected unit; Is_New tells whether a new
		/// measurement was taken since the last read.
		/// </summary>
		public Int32 MeasTempTemperature(Byte Channel, out Double Temperature, out Boolean Is_New)
			=> NativeMethods.TestForError(handle, NativeMethods.measTempTemperature(handle, Channel, out Temperature, out Is_New));

		/// <summary>
		/// Reads every measured channel, one value per channel of the channel list, in its order.
		/// </summary>
		public Int32 MeasTempTemperatureAll([In, Out] Double[] Temperatures, out Boolean Is_New)
			=> NativeMethods.TestForError(handle, NativeMethods.measTempTemperatureAll(handle, Temperatures, out Is_New));

		public Int32 SetTempMeasurementState(TLUP_TEMP_MEAS_STATE Temp_Measurement_State)
			=> NativeMethods.TestForError(handle, NativeMethods.setTempMeasurementState(handle, (UInt16)Temp_Measurement_State));

		public Int32 GetTempMeasurementState(out TLUP_TEMP_MEAS_STATE Temp_Measurement_State)
		{
			UInt16 state;
			Int32 returnValue = NativeMethods.getTempMeasurementState(handle, out state);
			Temp_Measurement_State = (TLUP_TEMP_MEAS_STATE)state;
			return NativeMethods.TestForError(handle, returnValue);
		}

		public Int32 SetTempSensConfig(TLUP_TEMP_SOURCE Temperatur_Sensor_Configuration)
			=> NativeMethods.TestForError(handle, NativeMethods.setTempSensConfig(handle, (UInt16)Temperatur_Sensor_Configuration));

		public Int32 GetTempSensConfiguration(out TLUP_TEMP_SOURCE Temperatur_Sensor_Configuration)
		{
			UInt16 config;
			Int32 returnValue = NativeMethods.getTempSensConfig(handle, out config);
			Temperatur_Sensor_Configuration = (TLUP_TEMP_SOURCE)config;
			return NativeMethods.TestForError(handle, returnValue);
		}

		/// <summary>
		/// Steinhart-Hart parameters A to F from the exponential (beta) model: t0 in K, r0 in Ohm.
		/// </summary>
		public Int32 ConvertExponentialParameterToSteinhartHartParameter(Double t0, Double r0, Double beta, out Double Steinhart_Hart_Param_A, out Double Steinhart_Hart_Param_B, out Double Steinhart_Hart_Param_C, out Double Steinhart_Hart_Param_D, out Double Steinhart_Hart_Param_E, out Double Steinhart_Hart_Param_F)
			=> NativeMethods.TestForError(handle, NativeMethods.convertExponentialParameterToSteinhartHartParameter(handle, t0, r0, beta, out Steinhart_Hart_Param_A, out Steinhart_Hart_Param_B, out Steinhart_Hart_Param_C, out Steinhart_Hart_Param_D, out Steinhart_Hart_Param_E, out Steinhart_Hart_Param_F));

		/// <summary>
		/// Thermistor configuration of a physical channel: current range and Steinhart-Hart parameters.
		/// </summary>
		public Int32 SetThermSensConfiguration(UInt16 Number_Of_Hardware_Channel, TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE Temperature_Range, Double Steinhart_Hart_Param_A, Double Steinhart_Hart_Param_B, Double Steinhart_Hart_Param_C, Double Steinhart_Hart_Param_D, Double Steinhart_Hart_Param_E, Double Steinhart_Hart_Param_F)
			=> NativeMethods.TestForError(handle, NativeMethods.setThermSensConfig(handle, Number_Of_Hardware_Channel, (UInt16)Temperature_Range, Steinhart_Hart_Param_A, Steinhart_Hart_Param_B, Steinhart_Hart_Param_C, Steinhart_Hart_Param_D, Steinhart_Hart_Param_E, Steinhart_Hart_Param_F));

		public Int32 GetThermSensConfiguration(UInt16 Number_Of_Hardware_Channel, out TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE Temperature_Range, out Double Steinhart_Hart_Param_A, out Double Steinhart_Hart_Param_B, out Double Steinhart_Hart_Param_C, out Double Steinhart_Hart_Param_D, out Double Steinhart_Hart_Param_E, out Double Steinhart_Hart_Param_F)
		{
			UInt16 range;
			Int32 returnValue = NativeMethods.getThermSensConfig(handle, Number_Of_Hardware_Channel, out range, out Steinhart_Hart_Param_A, out Steinhart_Hart_Param_B, out Steinhart_Hart_Param_C, out Steinhart_Hart_Param_D, out Steinhart_Hart_Param_E, out Steinhart_Hart_Param_F);
			Temperature_Range = (TLUP_TEMP_THERMISTOR_TEMPERATURE_RANGE)range;
			return NativeMethods.TestForError(handle, returnValue);
		}

		public Int32 SetRtdSensorConfiguration(UInt16 Number_Of_Hardware_Channel, TLUP_TEMP_RTD_TYPE RTD_Type, TLUP_TEMP_RTD_CURVE Curve_Type)
			=> NativeMethods.TestForError(handle, NativeMethods.setRtdSensConfig(handle, Number_Of_Hardware_Channel, (UInt16)RTD_Type, (UInt16)Curve_Type));

		public Int32 GetRtdSensorConfiguration(UInt16 Number_Of_Hardware_Channel, out TLUP_TEMP_RTD_TYPE RTD_Type, out TLUP_TEMP_RTD_CURVE Curve_Type)
		{
			UInt16 type, curve;
			Int32 returnValue = NativeMethods.getRtdSensConfig(handle, Number_Of_Hardware_Channel, out type, out curve);
			RTD_Type = (TLUP_TEMP_RTD_TYPE)type;
			Curve_Type = (TLUP_TEMP_RTD_CURVE)curve;
			return NativeMethods.TestForError(handle, returnValue);
		}

		public Int32 SetTcSensConfig(UInt16 Number_Of_Hardware_Channel, TLUP_TEMP_TC_TYPE TC_Type)
			=> NativeMethods.TestForError(handle, NativeMethods.setTcSensConfig(handle, Number_Of_Hardware_Channel, (UInt16)TC_Type));

		public Int32 GetTcSensConfig(UInt16 Number_Of_Hardware_Channel, out TLUP_TEMP_TC_TYPE TC_Type)
		{
			UInt16 type;
			Int32 returnValue = NativeMethods.getTcSensConfig(handle, Number_Of_Hardware_Channel, out type);
			TC_Type = (TLUP_TEMP_TC_TYPE)type;
			return NativeMethods.TestForError(handle, returnValue);
		}

		/// <summary>
		/// Physical channels to be measured: eight entries, unused ones 255.
		/// </summary>
		public Int32 SetMeasChanList([In, Out] Byte[] Channel_List)
			=> NativeMethods.TestForError(handle, NativeMethods.setMeasChanList(handle, Channel_List));

		public Int32 GetMeasChanList([In, Out] Byte[] Channel_List)
			=> NativeMethods.TestForError(handle, NativeMethods.getMeasChanList(handle, Channel_List));

		/// <summary>
		/// Offsets of the eight physical channels in the selected unit.
		/// </summary>
		public Int32 SetTemperatureOffsets([In, Out] Double[] Temperature_Offsets)
			=> NativeMethods.TestForError(handle, NativeMethods.setTempOffsets(handle, Temperature_Offsets));

		public Int32 GetTemperatureOffsets([In, Out] Double[] Temperature_Offsets)
			=> NativeMethods.TestForError(handle, NativeMethods.getTempOffsets(handle, Temperature_Offsets));
		#endregion

		#region Data sets
		public Int32 GetNumDataSets(out UInt16 Data_Sets_Count)
			=> NativeMethods.TestForError(handle, NativeMethods.getNumDatasets(handle, out Data_Sets_Count));

		public Int32 DeleteDataSet(TLUP_TEMP_DATA_DELETE DataSet_Delete)
			=> NativeMethods.TestForError(handle, NativeMethods.deleteDataset(handle, (UInt16)DataSet_Delete));

		/// <summary>
		/// Selects a data set by its 0-based number.
		/// </summary>
		public Int32 SelectCurrentDataSet(UInt16 Number_of_current_Data_Set)
			=> NativeMethods.TestForError(handle, NativeMethods.selectCurrDataset(handle, Number_of_current_Data_Set));

		public Int32 GetNameCurrDataSet(StringBuilder Name_of_the_current_Data_Set)
			=> NativeMethods.TestForError(handle, NativeMethods.getNameCurrDataset(handle, Name_of_the_current_Data_Set));

		public Int32 GetStartTimeCurrDataSet(out UInt16 Year, out UInt16 Month, out UInt16 Day, out UInt16 Hour, out UInt16 Minute, out UInt16 Second)
			=> NativeMethods.TestForError(handle, NativeMethods.getStartTimeCurrDataset(handle, out Year, out Month, out Day, out Hour, out Minute, out Second));

		/// <summary>
		/// Number of measured channels of the selected data set.
		/// </summary>
		public Int32 GetRowCountCurrDataset(out UInt16 Data_Rows)
			=> NativeMethods.TestForError(handle, NativeMethods.getRowCountCurrDataset(handle, out Data_Rows));

		/// <summary>
		/// Number of samples of the selected data set; columns are numbered from 1.
		/// </summary>
		public Int32 GetColumnCountCurrDataset(out UInt32 Data_Columns)
			=> NativeMethods.TestForError(handle, NativeMethods.getColumnCountCurrDataset(handle, out Data_Columns));

		/// <summary>
		/// Time between two samples of the selected data set in ms.
		/// </summary>
		public Int32 GetTimeDistCurrDataset(out UInt32 Measurement_Interval)
			=> NativeMethods.TestForError(handle, NativeMethods.getTimeDistCurrDataset(handle, out Measurement_Interval));

		public Int32 GetSensConfigCurrDataset(out TLUP_TEMP_SOURCE Sensor_Configuration)
		{
			UInt16 config;
			Int32 returnValue = NativeMethods.TestForError(handle, NativeMethods.getSensConfigCurrDataset(handle, out config));
			Sensor_Configuration = (TLUP_TEMP_SOURCE)config;
			return returnValue;
		}

		public Int32 GetMeasChanListCurrDataset([In, Out] Byte[] Measurement_Channels_List)
			=> NativeMethods.TestForError(handle, NativeMethods.getMeasChanListCurrDataset(handle, Measurement_Channels_List));

		/// <summary>
		/// Values of one sample column, one per measured channel of the data set.
		/// </summary>
		public Int32 GetAllValCurrDataset(Int32 Column_No, Double[] Measurement_Values)
			=> NativeMethods.TestForError(handle, NativeMethods.getAllValCurrDataset(handle, Column_No, Measurement_Values));

		public Int32 SetNameNextDataSet(String Name)
			=> NativeMethods.TestForError(handle, NativeMethods.setNameNextDataset(handle, Name));

		public Int32 GetNameNextDataSet(StringBuilder Name)
			=> NativeMethods.TestForError(handle, NativeMethods.getNameNextDataset(handle, Name));

		/// <summary>
		/// Interval in ms between two samples of the next data set.
		/// </summary>
		public Int32 SetTimeDistNextDataSet(UInt32 Measurement_Interval)
			=> NativeMethods.TestForError(handle, NativeMethods.setTimeDistNextDataset(handle, Measurement_Interval));

		public Int32 GetTimeDistNextDataSet(TLUP_ATTR Attr, out UInt32 Measurement_Interval)
			=> NativeMethods.TestForError(handle, NativeMethods.getTimeDistNextDataset(handle, (Int16)Attr, out Measurement_Interval));
		#endregion

		#region IDispose pattern.
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(Boolean disposing)
		{
			if (!disposed)
			{
				NativeMethods.close(handle);
				handle = new HandleRef();
			}
			disposed = true;
		}

		~TLUP()
		{
			Dispose(false);
		}
		#endregion
	}
}
