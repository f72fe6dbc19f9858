using System;
using System.IO;

namespace Thorlabs.DFULib_32
{
    /// <summary>
    /// The DFU suffix (DFU 1.1, appendix B): the last 16 bytes of a .dfu file name the device the
    /// firmware is meant for. 0xFFFF in a field matches any value.
    /// </summary>
    public class DFU_Sufix
    {
        public ushort DeviceID { get; internal set; }
        public ushort ProductID { get; internal set; }
        public ushort VendorID { get; internal set; }
    }

    /// <summary>
    /// The suffix of a DFU file is missing or broken.
    /// </summary>
    public class DFU_SufixException : Exception
    {
        public DFU_SufixException(string message) : base(message) { }
    }

    /// <summary>
    /// A DFU file can not be read.
    /// </summary>
    public class DFU_FileException : Exception
    {
        public DFU_FileException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// A firmware file in DFU format: the payload followed by the 16 byte suffix.
    /// </summary>
    public class DFU_File
    {
        public const int SufixLength = 16;

        private FileStream _stream;

        /// <summary>
        /// Opens the file for reading. A missing file gives FileNotFoundException, another read
        /// error DFU_FileException. The flag is accepted for the callers' signature; they pass false.
        /// </summary>
        public DFU_File(string fileName, bool flag)
        {
            try
            {
                _stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                throw new DFU_FileException("Can not open the DFU file \"" + fileName + "\"", ex);
            }
        }

        /// <summary>
        /// The whole file content.
        /// </summary>
        internal byte[] ReadAll()
        {
            try
            {
                var data = new byte[_stream.Length];
                _stream.Seek(0, SeekOrigin.Begin);
                for (int read = 0, n; read < data.Length; read += n)
                {
                    if ((n = _stream.Read(data, read, data.Length - read)) == 0)
                        throw new EndOfStreamException();
                }
                return data;
            }
            catch (IOException ex)
            {
                throw new DFU_FileException("Can not read the DFU file", ex);
            }
        }

        /// <summary>
        /// Reads and checks the suffix: length, "UFD" signature, bLength and CRC.
        /// </summary>
        public DFU_Sufix ReadSufix() => ParseSufix(ReadAll());

        public void Close()
        {
            _stream?.Dispose();
            _stream = null;
        }

        internal static DFU_Sufix ParseSufix(byte[] data)
        {
            if (data.Length < SufixLength)
                throw new DFU_SufixException("The file is shorter than a DFU suffix");
            int s = data.Length - SufixLength;
            if (data[s + 8] != 'U' || data[s + 9] != 'F' || data[s + 10] != 'D')
                throw new DFU_SufixException("DFU suffix signature missmatch");
            if (data[s + 11] != SufixLength)
                throw new DFU_SufixException("Unexpected DFU suffix length " + data[s + 11]);
            if (BitConverter.ToUInt32(data, data.Length - 4) != Crc(data, data.Length - 4))
                throw new DFU_SufixException("DFU file CRC missmatch");
            return new DFU_Sufix
            {
                DeviceID = BitConverter.ToUInt16(data, s),
                ProductID = BitConverter.ToUInt16(data, s + 2),
                VendorID = BitConverter.ToUInt16(data, s + 4),
            };
        }

        /// <summary>
        /// CRC-32 of the DFU suffix: reflected polynomial 0xEDB88320, start 0xFFFFFFFF, no final
        /// inversion.
        /// </summary>
        internal static uint Crc(byte[] data, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            return crc;
        }
    }
}
