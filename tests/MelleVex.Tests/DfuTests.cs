using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Thorlabs.DFULib_32;
using Xunit;

namespace MelleVex.Tests
{
    /// <summary>
    /// The DFU library over the USB stand-in, which simulates the DFU-mode devices listed in
    /// USBDFU_DEVICES and writes what each received to USBDFU_IMAGES/serial.bin.
    /// </summary>
    public class DfuTests
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dfu-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// 300 bytes whose values wrap modulo 256, e.g. i = 40 gives 280, stored as 24, so the
        /// payload is not a simple ramp.
        /// </summary>
        private readonly byte[] _payload = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();

        public DfuTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("USBDFU_IMAGES", _folder);
            Environment.SetEnvironmentVariable("USBDFU_DEVICES", "1313:807B:DFU0001:0100;1313:8099:DFU0002:0205");
        }

        /// <summary>A .dfu file: payload, suffix for VID 0x1313 / PID 0x807B, CRC.</summary>
        private string DfuFile(byte[] payload, bool breakCrc = false)
        {
            // The test below expects this suffix to read back as vendor 0x1313, product 0x807B and
            // device 0x0123.
            var data = payload.Concat(new byte[] { 0x23, 0x01, 0x7B, 0x80, 0x13, 0x13, 0x00, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 }).ToList();
            // Bitwise reflected CRC-32 with polynomial 0xEDB88320, starting from all ones and
            // stored without a final inversion.
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                // 0 − (crc & 1) is all ones when the low bit is set and zero otherwise, so the
                // polynomial is XORed in only for odd values.
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            // The complement differs from the real CRC in every bit, so a broken file can never
            // match by chance.
            data.AddRange(BitConverter.GetBytes(breakCrc ? ~crc : crc));
            var path = Path.Combine(_folder, Guid.NewGuid() + ".dfu");
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        private static DFU_Sufix ReadSufix(string path)
        {
            var file = new DFU_File(path, false);
            try
            {
                return file.ReadSufix();
            }
            finally
            {
                // The finally closes the file even when ReadSufix throws, so the failing cases
                // leave no open handle.
                file.Close();
            }
        }

        [Fact]
        public void ReadsTheSuffixAndRefusesABrokenOne()
        {
            var sufix = ReadSufix(DfuFile(_payload));
            Assert.Equal((0x1313, 0x807B, 0x0123), (sufix.VendorID, sufix.ProductID, sufix.DeviceID));

            Assert.Throws<DFU_SufixException>(() => ReadSufix(DfuFile(_payload, breakCrc: true)));
            var tooShort = Path.Combine(_folder, "short.dfu");
            // Ten bytes is shorter than the 16 bytes of suffix and CRC that DfuFile appends, so
            // there is no suffix to read.
            File.WriteAllBytes(tooShort, new byte[10]);
            Assert.Throws<DFU_SufixException>(() => ReadSufix(tooShort));
        }

        private (List<DFU_DeviceFoundEventArgs> found, List<DFU_SearchStatusEventArgs> states) Search(ushort productId)
        {
            var found = new List<DFU_DeviceFoundEventArgs>();
            var states = new List<DFU_SearchStatusEventArgs>();
            // Set on the first status change; the wait below fails the test if no status arrives
            // within 10 seconds.
            var done = new ManualResetEventSlim();
            var process = new DFU_Process(DfuFile(_payload), false);
            process.SearchDeviceFound += (s, e) => found.Add(e);
            process.SearchStatusChange += (s, e) => { states.Add(e); done.Set(); };
            process.ListDevices(new List<ThorlabsDescriptorEntry> { new ThorlabsDescriptorEntry(0x1313, productId, 0) });
            Assert.True(done.Wait(10000));
            // The pause lets a second status event arrive, so Assert.Single in the caller can
            // catch a search that ends more than once.
            Thread.Sleep(200);
            return (found, states);
        }

        [Fact]
        public void ListsOnlyTheMatchingDevicesAndEndsOnce()
        {
            var (found, states) = Search(0x807B);
            Assert.Equal("DFU0001", Assert.Single(found).Serial);
            Assert.Equal(DFU_SearchStatusEventArgs.SearchState.DevicesFound, Assert.Single(states).State);

            (found, states) = Search(0x9999);
            Assert.Empty(found);
            var state = Assert.Single(states);
            Assert.Equal(DFU_SearchStatusEventArgs.SearchState.NoDevicesFound, state.State);
            Assert.NotNull(state.Ex);
        }

        private List<DFU_DownloadStatusEventArgs> Load(string serial)
        {
            var states = new List<DFU_DownloadStatusEventArgs>();
            var process = new DFU_Process(DfuFile(_payload), false);
            process.DownloadStatusChange += (s, e) => states.Add(e);
            // The device argument is built directly, so no search runs before the download.
            process.LoadFileToDevice(new DFU_DeviceFoundEventArgs(0x1313, 0x807B, serial, 0x0100));
            return states;
        }

        [Fact]
        public void DownloadsThePayloadByteForByte()
        {
            // Exactly one status is expected, and its value is NoDeviceToLoad.
            Assert.Equal(DFU_DownloadStatusEventArgs.DownloadState.NoDeviceToLoad, Assert.Single(Load("DFU0001")).State);
            Assert.Equal(_payload, File.ReadAllBytes(Path.Combine(_folder, "DFU0001.bin")));
        }

        [Fact]
        public void ADeviceThatIsGoneIsNotFound()
        {
            // Replaces the constructor's list so DFU0001 is gone and the load must fail to find
            // it.
            Environment.SetEnvironmentVariable("USBDFU_DEVICES", "1313:8099:DFU0002:0205");
            var state = Assert.Single(Load("DFU0001"));
            Assert.Equal(DFU_DownloadStatusEventArgs.DownloadState.FailedToFindDevice, state.State);
            Assert.IsType<DFU_DeviceException>(state.Ex);
        }
    }
}
