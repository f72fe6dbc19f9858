/*
 * Lists the instruments the driver finds and opens each one by its resource name. It prints the
 * identity, then branches on the model string to a routine for a TEC controller, an LED driver or
 * a temperature logger. Each routine sets a value and reads it back. It then makes one failing
 * call through ShowError, which prints the exception's error code and message instead of ending
 * the program.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Thorlabs.TLUP_64.Interop.Example
{
    /// <summary>
    /// Example of the 64-bit wrapper: lists the instruments, opens each one, prints its identity, one
    /// reading of its family, writes one value and reads it back, and shows a driver error.
    /// </summary>
    class Program
    {
        static void Main()
        {
            uint count;
            // This short-lived instance built on IntPtr.Zero only counts resources, and it is
            // disposed before any instrument is opened.
            using (var finder = new TLUP(IntPtr.Zero))
                finder.FindResource(out count);
            Console.WriteLine($"{count} instrument(s) found");

            for (uint i = 0; i < count; i++)
            {
                var name = new StringBuilder(TLUP.BufferSize);
                // A fresh finder fetches the name for each index, so a count of 0 opens nothing at
                // all.
                using (var finder = new TLUP(IntPtr.Zero))
                    finder.GetResourceName(i, name);

                using (var device = new TLUP(name.ToString(), true, false))
                {
                    StringBuilder manufacturer = new StringBuilder(TLUP.BufferSize), model = new StringBuilder(TLUP.BufferSize),
                        serial = new StringBuilder(TLUP.BufferSize), firmware = new StringBuilder(TLUP.BufferSize);
                    device.IdentificationQuery(manufacturer, model, serial, firmware);
                    Console.WriteLine($"{name}: {manufacturer} {model}, serial {serial}, firmware {firmware}");

                    string family = model.ToString();
                    // The order of tests matters: a model naming both TEC and LED goes to ShowTec,
                    // and a model matching neither is treated as a temperature logger.
                    if (family.Contains("TEC"))
                        ShowTec(device);
                    else if (family.Contains("LED"))
                        ShowLed(device);
                    else
                        ShowTemp(device);
                }
            }
        }

        static void ShowTemp(TLUP device)
        {
            device.SetTemperatureUnit(TLUP_TEMP_UNIT.Celsius);
            var temperatures = new double[TLUP.MaxChannelListLength];
            // The buffer holds MaxChannelListLength values; the discarded out flag tells whether
            // the reading is new.
            device.MeasTempTemperatureAll(temperatures, out _);
            Console.WriteLine("  temperatures [C]: " + string.Join(" ", Array.ConvertAll(temperatures, t => t.ToString("F2"))));

            device.SetNameNextDataSet("example");
            var dataSetName = new StringBuilder(TLUP.StringLengthDataSetName);
            device.GetNameNextDataSet(dataSetName);
            Console.WriteLine($"  next data set name set to \"example\", read back \"{dataSetName}\"");

            // Channel 9 lies beyond the logger's channels 1 to 8, so this call is expected to end
            // in a driver error.
            ShowError(() => device.MeasTempTemperature(9, out _, out _));
        }

        static void ShowTec(TLUP device)
        {
            device.SetTemperatureUnit(TLUP_TEMP_UNIT.Celsius);
            device.MeasTecTemperature(out double temperature);
            device.MeasTecCurrent(out double current);
            Console.WriteLine($"  TEC temperature {temperature:F2} C, current {current:F3} A");

            device.SetTecTempSetpoint(30.0);
            device.GetTecTempSetpoint(TLUP_ATTR.SetPoint, out double setPoint);
            device.GetTecTempSetpoint(TLUP_ATTR.Maxima, out double max);
            Console.WriteLine($"  set point set to 30, read back {setPoint} (max {max})");

            // A set point 100 above the maximum just read back is out of range, so the driver
            // reports an error.
            ShowError(() => device.SetTecTempSetpoint(max + 100));
        }

        static void ShowLed(TLUP device)
        {
            device.Led_SetCurrentSetpoint(250.0);
            device.Led_GetCurrentSetpoint(TLUP_ATTR.SetPoint, out double setPoint);
            Console.WriteLine($"  LED current set point set to 250 mA, read back {setPoint} mA");

            device.Led_EnableOutput(true);
            device.Led_MeasureLEDCurrent(out double current);
            Console.WriteLine($"  LED current {current} A");

            // A TEC reading asked of an LED driver is expected to fail and show the driver's
            // error.
            ShowError(() => device.MeasTecTemperature(out _));
        }

        static void ShowError(Action call)
        {
            try
            {
                call();
            }
            catch (ExternalException ex)
            {
                // X8 prints the code as eight hex digits; for example, ErrorCode -1 prints
                // 0xFFFFFFFF.
                Console.WriteLine($"  driver error 0x{ex.ErrorCode:X8}: {ex.Message}");
            }
        }
    }
}
