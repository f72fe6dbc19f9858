using System;
using System.IO;

namespace Thorlabs.HexLib_32
{
    /// <summary>
    /// Raised for a malformed hex line; Line holds the line text when the caller passes it.
    /// </summary>
    public class HEX_ReaderException : System.Exception
    {
        /// <summary>
        /// an emeration of the known exception codes
        /// </summary>
        public enum Code
        {
            INV_REC_START,
            INV_TYPE,
            CRC_MISSMATCH,
            INV_RECORT_FORMAT
        }

        /// <summary>
        /// English description texts for the code enum values
        /// in order as given in the @ref Enum Code
        /// </summary>
        private static readonly string[] enDescription =
        {
            "Invalid start of intel hex record",
            "Invalid intel hex record type detected",
            "Hex record CRC missmatch",
            "Hex record violates record type structure"
        };

        /// <summary>
        /// Constructor which creates an exception of the given type
        /// it uses the description of the code to create the exception description
        /// </summary>
        /// <param name="code">the unique code describing the exception</param>
        public HEX_ReaderException(Code code) : base(enDescription[(int) code])
        {
            ExcCode = code;
            Line = null;
        }

        /// <summary>
        /// Constructor which creates an exception of the given type
        /// it uses the description of the code to create the exception description
        /// </summary>
        /// <param name="code">the unique code describing the exception</param>
        /// <param name="line">the hex file line with the error</param>
        public HEX_ReaderException(Code code, string line) : base(enDescription[(int) code])
        {
            ExcCode = code;
            Line = line;
        }


        /// <summary>
        /// the code property of this exception instance
        /// </summary>
        public Code ExcCode { get; }

        /// <summary>
        /// the hex file line which can not be read with the exception
        /// </summary>
        public string Line { get; }
    }

    /// <summary>
    /// Base reader that walks a text file line by line and lets a subclass pull the wanted bytes
    /// out of each record.
    /// </summary>
    public abstract class HEX_FileReader : IDisposable
    {
        /// <summary>
        /// stream reader on the given file stream, which does the real read operations
        /// </summary>
        private StreamReader LineReaderStream;

        /// <summary>
        /// Constructor of the hex file reader, initializes
        /// the read data stream on the given file.
        /// </summary>
        /// <param name="stream">the date file which should be read</param>
        public HEX_FileReader(FileStream stream)
        {
            if (null == stream)
                throw new ArgumentNullException(nameof(stream), "Can not read hex data from null stream");

            // The reader takes over the stream; Dispose closes the reader, and with it the stream.
            LineReaderStream = new StreamReader(stream);
        }

        /// <summary>
        /// dispose the data stream reader on read file
        /// </summary>
        public void Dispose()
        {
            // Dispose may run more than once; the reader is closed on every call.
            if (null != LineReaderStream)
                LineReaderStream.Close();
        }

        /// <summary>
        /// read bytes of the file from the given start address to the given lenght
        /// and returns them as an array
        /// </summary>
        /// <param name="start">start address in the file</param>
        /// <param name="length">number of bytes to read</param>
        /// <returns>an array of the read bytes</returns>
        public byte[] ReadHexFile(ulong start, ulong length)
        {
            // The reader keeps its position between calls, so a second call continues from where
            // the first one stopped and does not go back to the start.
            string line;
            var result = new byte[length];

            // Stops at the first line for which the parser reports that all requested bytes are
            // read.
            while (null != (line = LineReaderStream.ReadLine()))
            {
                if (ParseHexRecord(line, start, length, result))
                    return result;
            }

            // Null means the file ended before the whole range was found; the partly filled buffer
            // is discarded.
            return null;
        }

        /// <summary>
        /// this function must be overwritten by hex file format
        /// readers. It must parse the line of the file and copy bytes from the
        /// specified file bytes to the result array.
        /// </summary>
        /// <param name="line">next line of the file which should be read</param>
        /// <param name="start">start address in the file</param>
        /// <param name="length">number of bytes to read</param>
        /// <param name="result">the array of bytes to fill</param>
        /// <returns> return true if all data bytes are read</returns>
        protected abstract bool ParseHexRecord(string line, ulong start,
            ulong length, byte[] result);
    }
}
