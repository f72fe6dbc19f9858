using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Thorlabs.DFULib_32
{
    /// <summary>
    /// A USB vendor and product ID to search for; 0xFFFF matches any value.
    /// </summary>
    public class ThorlabsDescriptorEntry
    {
        /// <summary>
        /// The third argument is accepted for the callers' signature; the search filters on the
        /// vendor and product ID only.
        /// </summary>
        public ThorlabsDescriptorEntry(ushort vendorId, ushort productId, int flags)
        {
            VendorID = vendorId;
            ProductID = productId;
        }

        public ushort VendorID { get; }
        public ushort ProductID { get; }

        internal bool Matches(LibUsb.DeviceDescriptor d)
            => (VendorID == 0xFFFF || VendorID == d.idVendor) && (ProductID == 0xFFFF || ProductID == d.idProduct);
    }

    /// <summary>
    /// A device found by a search; it names the device by IDs and serial number, so it can be
    /// passed to LoadFileToDevice of another DFU_Process.
    /// </summary>
    public class DFU_DeviceFoundEventArgs : EventArgs
    {
        public DFU_DeviceFoundEventArgs(ushort vendorId, ushort productId, string serial, ushort versBcd)
        {
            VendorID = vendorId;
            ProductID = productId;
            Serial = serial;
            VersBCD = versBcd;
        }

        public ushort VendorID { get; }
        public ushort ProductID { get; }
        public string Serial { get; }

        /// <summary>
        /// The device's bcdDevice, its firmware version.
        /// </summary>
        public ushort VersBCD { get; }

        /// <summary>
        /// A BCD version as text, e.g. 0x0123 gives "1.23".
        /// </summary>
        public static string VersionInfoBCDToString(ushort bcd) => $"{bcd >> 8:X}.{bcd & 0xFF:X2}";

        public override string ToString()
            => $"Device {Serial} (VID 0x{VendorID:X4}, PID 0x{ProductID:X4}, version {VersionInfoBCDToString(VersBCD)})";
    }

    public class DFU_SearchStatusEventArgs : EventArgs
    {
        /// <summary>
        /// NoDevicesFound: no matching device (Ex tells why); SomeDevicesFound: the search was
        /// aborted or some matching devices could not be read; DevicesFound: the search completed.
        /// </summary>
        public enum SearchState { NoDevicesFound, SomeDevicesFound, DevicesFound }

        public DFU_SearchStatusEventArgs(SearchState state, Exception ex)
        {
            State = state;
            Ex = ex;
        }

        public SearchState State { get; }
        public Exception Ex { get; }

        public override string ToString() => "Search: " + State + (Ex == null ? "" : " (" + Ex.Message + ")");
    }

    public class DFU_DownloadStatusEventArgs : EventArgs
    {
        /// <summary>
        /// NoDeviceToLoad: the download is done; FailedToFindDevice: the device is not attached;
        /// DeviceDFU_NotSupported: the device has no DFU interface or the download failed (Ex).
        /// </summary>
        public enum DownloadState { DeviceDFU_NotSupported, NoDeviceToLoad, FailedToFindDevice }

        public DFU_DownloadStatusEventArgs(DownloadState state, Exception ex)
        {
            State = state;
            Ex = ex;
        }

        public DownloadState State { get; }
        public Exception Ex { get; }

        public override string ToString() => "Download: " + State + (Ex == null ? "" : " (" + Ex.Message + ")");
    }

    public class DFU_ProcessUserInteractionEventArgs : EventArgs
    {
        /// <summary>
        /// ACK_REBOOT: the device waits for a reset to run the new firmware; true means the user
        /// restarts it, false lets the library reset it.
        /// </summary>
        public enum InteractionType { ACK_REBOOT }

        public DFU_ProcessUserInteractionEventArgs(InteractionType type) => Type = type;

        public InteractionType Type { get; }
    }

    /// <summary>
    /// Searches USB devices and downloads a DFU file to them by the DFU 1.1 requests. Events come
    /// from the search thread or from the thread that calls LoadFileToDevice; errors are reported
    /// by the events, and nothing is raised once the process is disposed.
    /// </summary>
    public class DFU_Process : IDisposable
    {
        public delegate void DFU_SearchStatusChanged(object sender, DFU_SearchStatusEventArgs e);
        public delegate void DFU_ProcessProcessUpdate(object sender, ProgressChangedEventArgs e);
        public delegate void DFU_ProcessDeviceFound(object sender, DFU_DeviceFoundEventArgs e);
        public delegate void DFU_DownloadStatusChanged(object sender, DFU_DownloadStatusEventArgs e);
        public delegate bool DFU_ProcessUserInteraction(object sender, DFU_ProcessUserInteractionEventArgs e);

        public event DFU_SearchStatusChanged SearchStatusChange;
        public event DFU_ProcessProcessUpdate ProcessChange;
        public event DFU_ProcessDeviceFound SearchDeviceFound;
        public event DFU_DownloadStatusChanged DownloadStatusChange;
        public event DFU_ProcessUserInteraction UserInteraction;

        private const byte DNLOAD = 1, GETSTATUS = 3, CLRSTATUS = 4, ABORT = 6;
        private const byte dfuIDLE = 2, dfuDNBUSY = 4, dfuDNLOAD_IDLE = 5, dfuMANIFEST = 7, dfuERROR = 10;
        private const uint Timeout = 5000;

        private readonly byte[] _payload;
        private volatile bool _abort;
        private volatile bool _disposed;

        /// <summary>
        /// Reads the DFU file and checks its suffix; throws FileNotFoundException, DFU_FileException
        /// or DFU_SufixException. The flag is accepted for the callers' signature; they pass false.
        /// </summary>
        public DFU_Process(string fileName, bool flag)
        {
            var file = new DFU_File(fileName, flag);
            try
            {
                var data = file.ReadAll();
                DFU_File.ParseSufix(data);
                _payload = new byte[data.Length - DFU_File.SufixLength];
                Array.Copy(data, _payload, _payload.Length);
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Starts a search on a thread of its own: progress, one SearchDeviceFound per matching
        /// device, then exactly one SearchStatusChange.
        /// </summary>
        public void ListDevices(List<ThorlabsDescriptorEntry> filter)
        {
            _abort = false;
            new Thread(() => Search(filter)) { IsBackground = true, Name = "DFU search" }.Start();
        }

        /// <summary>
        /// Asks a running search to stop; it still ends with its status event.
        /// </summary>
        public void AbortDeviceSearch() => _abort = true;

        /// <summary>
        /// Downloads the file to the device on the calling thread and ends with exactly one
        /// DownloadStatusChange.
        /// </summary>
        public void LoadFileToDevice(DFU_DeviceFoundEventArgs device)
        {
            DFU_DownloadStatusEventArgs result;
            try
            {
                result = Download(device);
            }
            catch (DFU_DeviceException ex)
            {
                result = new DFU_DownloadStatusEventArgs(DFU_DownloadStatusEventArgs.DownloadState.DeviceDFU_NotSupported, ex);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is ExternalException)
            {
                result = new DFU_DownloadStatusEventArgs(DFU_DownloadStatusEventArgs.DownloadState.DeviceDFU_NotSupported,
                    new DFU_DeviceException(DFU_DeviceException.Code.GENERIC_ERR, ex.Message));
            }
            Notify(() => DownloadStatusChange?.Invoke(this, result));
        }

        public void Dispose()
        {
            _disposed = true;
            _abort = true;
        }

        private void Notify(Action raise)
        {
            if (_disposed)
                return;
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        private void Progress(int percent) => Notify(() => ProcessChange?.Invoke(this, new ProgressChangedEventArgs(percent, null)));

        private void Search(List<ThorlabsDescriptorEntry> filter)
        {
            int found = 0;
            Exception error = null;
            try
            {
                using (var usb = new UsbSession())
                {
                    for (int i = 0; i < usb.Devices.Count && !_abort; i++)
                    {
                        Progress(i * 100 / usb.Devices.Count);
                        var descriptor = usb.Descriptor(i);
                        if (!filter.Any(f => f.Matches(descriptor)))
                            continue;
                        try
                        {
                            var args = new DFU_DeviceFoundEventArgs(descriptor.idVendor, descriptor.idProduct, usb.Serial(i), descriptor.bcdDevice);
                            found++;
                            Notify(() => SearchDeviceFound?.Invoke(this, args));
                        }
                        catch (DFU_DeviceException ex)
                        {
                            error = ex;
                        }
                    }
                    if (!_abort)
                        Progress(100);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            var state = found == 0 ? DFU_SearchStatusEventArgs.SearchState.NoDevicesFound
                : _abort || error != null ? DFU_SearchStatusEventArgs.SearchState.SomeDevicesFound
                : DFU_SearchStatusEventArgs.SearchState.DevicesFound;
            if (found == 0 && error == null)
                error = new DFU_DeviceException(DFU_DeviceException.Code.NO_SUCH_DEVICE, _abort ? "Search aborted" : "No matching device found");
            Notify(() => SearchStatusChange?.Invoke(this, new DFU_SearchStatusEventArgs(state, error)));
        }

        private DFU_DownloadStatusEventArgs Download(DFU_DeviceFoundEventArgs target)
        {
            using (var usb = new UsbSession())
            {
                int index = -1;
                for (int i = 0; i < usb.Devices.Count && index < 0; i++)
                {
                    var d = usb.Descriptor(i);
                    if (d.idVendor == target.VendorID && d.idProduct == target.ProductID && usb.TrySerial(i) == target.Serial)
                        index = i;
                }
                if (index < 0)
                    return new DFU_DownloadStatusEventArgs(DFU_DownloadStatusEventArgs.DownloadState.FailedToFindDevice,
                        new DFU_DeviceException(DFU_DeviceException.Code.NO_SUCH_DEVICE, $"Device {target.Serial} not found"));
                IntPtr handle = usb.Open(index);
                try
                {
                    DownloadTo(handle);
                }
                finally
                {
                    LibUsb.libusb_close(handle);
                }
            }
            return new DFU_DownloadStatusEventArgs(DFU_DownloadStatusEventArgs.DownloadState.NoDeviceToLoad, null);
        }

        /// <summary>
        /// DFU 1.1 download: from dfuIDLE, DNLOAD blocks of the device's transfer size, each
        /// followed by GETSTATUS polling, then a zero-length DNLOAD and the manifestation. A device
        /// that is not manifestation tolerant waits for a reset: the user is asked, and unless they
        /// take it on, the device is reset here.
        /// </summary>
        private void DownloadTo(IntPtr handle)
        {
            var dfu = new DfuInterface(handle);
            Check(LibUsb.libusb_claim_interface(handle, dfu.Number), "claim the DFU interface");
            try
            {
                var state = GetStatus(handle, dfu, out int poll);
                if (state == dfuERROR)
                {
                    Request(handle, dfu, 0x21, CLRSTATUS, 0, new byte[0]);
                    state = GetStatus(handle, dfu, out poll);
                }
                if (state != dfuIDLE)
                {
                    Request(handle, dfu, 0x21, ABORT, 0, new byte[0]);
                    state = GetStatus(handle, dfu, out poll);
                }
                Expect(state, dfuIDLE);

                ushort block = 0;
                for (int sent = 0; sent < _payload.Length; block++)
                {
                    var chunk = new byte[Math.Min(dfu.TransferSize, _payload.Length - sent)];
                    Array.Copy(_payload, sent, chunk, 0, chunk.Length);
                    Request(handle, dfu, 0x21, DNLOAD, block, chunk);
                    Expect(Poll(handle, dfu), dfuDNLOAD_IDLE);
                    sent += chunk.Length;
                    Progress((int)(sent * 100L / _payload.Length));
                }

                Request(handle, dfu, 0x21, DNLOAD, block, new byte[0]);
                state = GetStatus(handle, dfu, out poll);
                if (state == dfuMANIFEST)
                {
                    Thread.Sleep(poll);
                    if (!dfu.ManifestationTolerant)
                    {
                        var reboot = new DFU_ProcessUserInteractionEventArgs(DFU_ProcessUserInteractionEventArgs.InteractionType.ACK_REBOOT);
                        bool userRestarts = false;
                        Notify(() => userRestarts = UserInteraction?.Invoke(this, reboot) ?? false);
                        if (!userRestarts)
                            LibUsb.libusb_reset_device(handle);
                        return;
                    }
                    state = Poll(handle, dfu);
                }
                Expect(state, dfuIDLE);
            }
            finally
            {
                LibUsb.libusb_release_interface(handle, dfu.Number);
            }
        }

        /// <summary>
        /// GETSTATUS until the device is no longer busy, waiting the poll time it asks for.
        /// </summary>
        private static byte Poll(IntPtr handle, DfuInterface dfu)
        {
            for (int i = 0; i < 1000; i++)
            {
                var state = GetStatus(handle, dfu, out int poll);
                if (state != dfuDNBUSY && state != dfuMANIFEST)
                    return state;
                Thread.Sleep(poll);
            }
            throw new DFU_DeviceException(DFU_DeviceException.Code.RESPONSE_TYPE_UNEXPECTED, "The device stays busy");
        }

        private static byte GetStatus(IntPtr handle, DfuInterface dfu, out int pollTimeout)
        {
            var data = new byte[6];
            if (Request(handle, dfu, 0xA1, GETSTATUS, 0, data) != data.Length)
                throw new DFU_DeviceException(DFU_DeviceException.Code.RESPONSE_LENGTH_UNEXPECTED);
            if (data[0] != 0)
                throw new DFU_DeviceException(DFU_DeviceException.Code.RESPONSE_PARAM_RANGE_ERR, $"The device reports DFU status {data[0]} in state {data[4]}");
            pollTimeout = data[1] | data[2] << 8 | data[3] << 16;
            return data[4];
        }

        private static void Expect(byte state, byte expected)
        {
            if (state != expected)
                throw new DFU_DeviceException(DFU_DeviceException.Code.RESPONSE_TYPE_UNEXPECTED, $"Unexpected DFU state {state}, expected {expected}");
        }

        private static int Request(IntPtr handle, DfuInterface dfu, byte requestType, byte request, ushort value, byte[] data)
            => Check(LibUsb.libusb_control_transfer(handle, requestType, request, value, (ushort)dfu.Number, data, (ushort)data.Length, Timeout),
                "send DFU request " + request);

        internal static int Check(int result, string what)
        {
            if (result < 0)
                throw new DFU_DeviceException(result == LibUsb.ErrorPipe ? DFU_DeviceException.Code.ENDPOINT_STALL_ERR : DFU_DeviceException.Code.GENERIC_ERR,
                    $"Failed to {what}: libusb error {result}");
            return result;
        }

        /// <summary>
        /// The DFU interface of a device and its functional descriptor, read from the configuration
        /// descriptor.
        /// </summary>
        private class DfuInterface
        {
            public int Number;
            public bool ManifestationTolerant;
            public int TransferSize;

            public DfuInterface(IntPtr handle)
            {
                var head = new byte[9];
                Check(LibUsb.libusb_control_transfer(handle, 0x80, 6, 0x0200, 0, head, (ushort)head.Length, Timeout), "read the configuration");
                var config = new byte[head[2] | head[3] << 8];
                int length = Check(LibUsb.libusb_control_transfer(handle, 0x80, 6, 0x0200, 0, config, (ushort)config.Length, Timeout), "read the configuration");
                bool inDfu = false, found = false;
                int protocol = 0;
                for (int p = 0; p + 7 < length && config[p] > 0; p += config[p])
                {
                    if (config[p + 1] == 4)
                    {
                        inDfu = config[p + 5] == 0xFE && config[p + 6] == 1;
                        if (inDfu)
                        {
                            Number = config[p + 2];
                            protocol = config[p + 7];
                        }
                    }
                    else if (config[p + 1] == 0x21 && inDfu)
                    {
                        ManifestationTolerant = (config[p + 2] & 4) != 0;
                        TransferSize = config[p + 5] | config[p + 6] << 8;
                        found = TransferSize > 0;
                    }
                }
                if (!found)
                    throw new DFU_DeviceException(DFU_DeviceException.Code.GENERIC_ERR, "The device has no DFU interface");
                if (protocol != 2)
                    throw new DFU_DeviceException(DFU_DeviceException.Code.GENERIC_ERR, "The device is not in DFU mode");
            }
        }
    }
}
