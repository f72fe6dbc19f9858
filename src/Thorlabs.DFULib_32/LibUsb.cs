/*
 * Wraps the libusb-1.0 calls for a DFU download and holds one libusb context with its device list
 * in UsbSession. The constructor fills Devices with every device pointer. Descriptor, Open and
 * Serial address a device by its index in that list. Dispose frees the list before the context,
 * and handles from Open must be closed by the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace Thorlabs.DFULib_32
{
    /// <summary>
    /// The libusb-1.0 calls the DFU download makes.
    /// </summary>
    internal static class LibUsb
    {
        private const string Lib = "libusb-1.0";

        /// <summary>
        /// libusb's LIBUSB_ERROR_PIPE status, which a control transfer returns when the device
        /// stalls the request.
        /// </summary>
        public const int ErrorPipe = -9;

        /// <summary>
        /// Sequential layout mirrors libusb_device_descriptor field for field, 18 bytes in all, so
        /// libusb_get_device_descriptor can fill it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceDescriptor
        {
            public byte bLength, bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
            public ushort idVendor, idProduct, bcdDevice;
            public byte iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
        }

        [DllImport(Lib)] public static extern int libusb_init(out IntPtr context);
        [DllImport(Lib)] public static extern void libusb_exit(IntPtr context);
        [DllImport(Lib)] public static extern IntPtr libusb_get_device_list(IntPtr context, out IntPtr list);
        [DllImport(Lib)] public static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport(Lib)] public static extern int libusb_get_device_descriptor(IntPtr device, out DeviceDescriptor descriptor);
        [DllImport(Lib)] public static extern int libusb_open(IntPtr device, out IntPtr handle);
        [DllImport(Lib)] public static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] public static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
        [DllImport(Lib)] public static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] public static extern int libusb_release_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] public static extern int libusb_control_transfer(IntPtr handle, byte requestType, byte request, ushort value, ushort index, byte[] data, ushort length, uint timeout);
        [DllImport(Lib)] public static extern int libusb_reset_device(IntPtr handle);
    }
}

namespace Thorlabs.DFULib_32
{
    /// <summary>
    /// A libusb context with its device list; disposing frees both.
    /// </summary>
    internal sealed class UsbSession : IDisposable
    {
        private readonly IntPtr _context, _list;

        public readonly System.Collections.Generic.List<IntPtr> Devices = new System.Collections.Generic.List<IntPtr>();

        public UsbSession()
        {
            DFU_Process.Check(LibUsb.libusb_init(out _context), "initialize libusb");
            // libusb_get_device_list returns a pointer-sized count, cast down to int for Check,
            // whose returned value becomes the count; _list points to an array of that many device
            // pointers.
            long count = DFU_Process.Check((int)(long)LibUsb.libusb_get_device_list(_context, out _list), "list the USB devices");
            // Entry i sits i pointer widths into the array; with 8-byte pointers the third device
            // is read at offset 16.
            for (int i = 0; i < count; i++)
                Devices.Add(Marshal.ReadIntPtr(_list, i * IntPtr.Size));
        }

        public LibUsb.DeviceDescriptor Descriptor(int index)
        {
            DFU_Process.Check(LibUsb.libusb_get_device_descriptor(Devices[index], out var descriptor), "read the device descriptor");
            return descriptor;
        }

        public IntPtr Open(int index)
        {
            DFU_Process.Check(LibUsb.libusb_open(Devices[index], out IntPtr handle), "open the device");
            return handle;
        }

        public string Serial(int index)
        {
            var descriptor = Descriptor(index);
            IntPtr handle = Open(index);
            try
            {
                var text = new byte[256];
                // The returned value is the number of bytes written, so only that prefix of the
                // 256-byte buffer becomes the string.
                int length = DFU_Process.Check(LibUsb.libusb_get_string_descriptor_ascii(handle, descriptor.iSerialNumber, text, text.Length), "read the serial number");
                return System.Text.Encoding.ASCII.GetString(text, 0, length);
            }
            finally
            {
                // Runs even when the read throws, so the handle from Open is not left open.
                LibUsb.libusb_close(handle);
            }
        }

        public string TrySerial(int index)
        {
            try
            {
                return Serial(index);
            }
            catch (DFU_DeviceException)
            {
                // A DFU_DeviceException thrown while reading the serial number becomes null; other
                // exceptions still propagate.
                return null;
            }
        }

        public void Dispose()
        {
            if (_list != IntPtr.Zero)
                LibUsb.libusb_free_device_list(_list, 1);
            if (_context != IntPtr.Zero)
                LibUsb.libusb_exit(_context);
        }
    }
}
