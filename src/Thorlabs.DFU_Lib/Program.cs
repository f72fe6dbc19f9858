/*
 * A console test that opens a DFU file and subscribes handlers that print the process's search
 * status, progress, found-device and download-status events. It then starts a device search
 * limited by a filter list and polls until the found-device handler has stored a device, and
 * finally loads the file onto that device. The static field is the only state shared between the
 * handlers and Main. File, suffix and missing-file exceptions are each reported with their own
 * message, and a final catch reports anything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Thorlabs.DFULib_32;

namespace Thorlabs.DFU_Lib
{

    class Program
    {

        /// <summary>
        /// Written by the found-device handler and polled by Main's wait loop. It stays null until
        /// a device is reported.
        /// </summary>
        private static DFU_DeviceFoundEventArgs found;

        static void Main(string[] args)
        {
            string filename = "test.dfu";

            Console.WriteLine("DFU file test program");
            Console.WriteLine("Try to open " + filename);


            DFU_Process srch = null;

            try
            {
                srch = new DFU_Process(filename, false);

                // Handlers are attached before ListDevices is called, so events raised by the
                // search reach them.
                srch.SearchStatusChange += new Thorlabs.DFULib_32.DFU_Process.DFU_SearchStatusChanged(HandleDFU_DeviceSearchStatusChanged);
                srch.ProcessChange += new Thorlabs.DFULib_32.DFU_Process.DFU_ProcessProcessUpdate(HandleDFU_DevieSearchProgresUpdate);
                srch.SearchDeviceFound += new Thorlabs.DFULib_32.DFU_Process.DFU_ProcessDeviceFound(HandleDFU_DeviceSearchDeviceFound);
                srch.DownloadStatusChange += new Thorlabs.DFULib_32.DFU_Process.DFU_DownloadStatusChanged(HandleDFU_DeviceDownloadStatusChanged);

                // create filter list for certain devices
                System.Collections.Generic.List<ThorlabsDescriptorEntry> filter = new System.Collections.Generic.List<ThorlabsDescriptorEntry>();
                filter.Add(new ThorlabsDescriptorEntry(4883, 32891, 1));
                filter.Add(new ThorlabsDescriptorEntry(4883, 32883, 1));

                srch.ListDevices(filter);

                // There is no timeout, so this loop ends only once the found-device handler has
                // stored a device.
                while (found == null)
                {
                    Thread.Sleep(1000);
                }

                Thread.Sleep(1000);

                srch.LoadFileToDevice(found);

            }
            catch (DFU_SufixException ex)
            {
                // some read error
                Console.WriteLine( "Failed to parse sufix: " + ex);
            }
            catch (DFU_FileException ex)
            {
                // some read error
                Console.WriteLine("DFU file error: " + ex );
            }
            catch (FileNotFoundException ex)
            {
                Console.WriteLine("File not found: " + ex);
            }
            catch (Exception ex)
            {
                // Catches any other failure, including ones raised while searching for or loading
                // to the device.
                Console.WriteLine("Other exception: " + ex);
            }
        }

        private static void HandleDFU_DeviceSearchDeviceFound(object sender, DFU_DeviceFoundEventArgs e)
        {
            Console.WriteLine(e);
            // A later found event replaces an earlier one, so Main loads whichever device was
            // stored last before it reads the field.
            found = e;
        }

        private static void HandleDFU_DevieSearchProgresUpdate(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            Console.WriteLine("Progress: " + e.ProgressPercentage +" %");
        }

        private static void HandleDFU_DeviceSearchStatusChanged(object sender, DFU_SearchStatusEventArgs e)
        {
            Console.WriteLine(e);
        }

        private static void HandleDFU_DeviceDownloadStatusChanged(object sender, DFU_DownloadStatusEventArgs e)
        {
            Console.WriteLine(e);
        }

        private static void HandleDFUFileProgressEvent(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // The carriage return puts the cursor back at the line start, so each update
            // overwrites the previous one in place.
            Console.Write("Download " + e.ProgressPercentage + "%\r");
        }

    }
}
