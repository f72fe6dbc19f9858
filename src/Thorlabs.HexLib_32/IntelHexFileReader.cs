using System;
using System.IO;

namespace Thorlabs.HexLib_32
{
    /// <summary>
    /// Header fields of one Intel hex line; the data bytes are stored separately by the reader.
    /// </summary>
    public class IntelHexRecord
    {
        /// <summary>
        /// property for data length of he intel hex record
        /// </summary>
        public byte Length { get; set; }

        /// <summary>
        /// property for sub sequent adress handling
        /// </summary>
        public UInt16 SubSeqDataAddr { get; set; }

        /// <summary>
        /// property for record type of the intel hex record
        /// </summary>
        public IntelHexRecordType Type { get; set; }

        /// <summary>
        /// property for the restling checksum of the record
        /// </summary>
        public byte Crc { get; set; }

        public override string ToString() => "Len: " + Length
                                             + " Type: " + (int) Type
                                             + " Addr: 0x" + SubSeqDataAddr.ToString("X4")
                                             + " CRC: 0x" + Crc.ToString("X2");

        public override Boolean Equals(Object obj)
        {
            //Check for null and compare run-time types.
            if ((obj == null) || GetType() != obj.GetType()) return false;

            var rec = (IntelHexRecord) obj;
            return (rec.Crc == Crc)
                   && (rec.Type == Type)
                   && (rec.Length == Length)
                   && (rec.SubSeqDataAddr == SubSeqDataAddr);
        }

        /// <summary>
        /// Only uses fields that Equals also compares, so equal records always get the same hash.
        /// </summary>
        public override int GetHashCode() => Crc.GetHashCode() - Type.GetHashCode()
                                                               - Length.GetHashCode() - Length.GetHashCode();
    }

    /// <summary>
    /// Collects a byte range from an Intel hex file across several data records, taking extended
    /// address records into account.
    /// </summary>
    public class IntelHEX_Reader : HEX_FileReader
    {
        /// <summary>
        /// enumerater for the processing state while reading intel hex lines
        /// </summary>
        private enum ParseState
        {
            /// <summary>
            /// Undefined state, waiting for processing anything
            /// </summary>
            HEX_UNDEF,

            /// <summary>
            /// Reading length bytes, state while reading hex file length
            /// </summary>
            HEX_LEN,

            /// <summary>
            /// Reading address bytes, state while reading record address
            /// </summary>
            HEX_ADDR,

            /// <summary>
            /// Reading type bytes, state while reading record type
            /// </summary>
            HEX_TYPE,

            /// <summary>
            /// State while reading record data
            /// </summary>
            HEX_DATA,

            /// <summary>
            /// Reading address bytes, state while reading record crc
            /// </summary>
            HEX_CRC,

            /// <summary>
            /// state which indicates the end of the record
            /// </summary>
            HEX_END
        }


        /// <summary>
        /// upper bytes from extended address records
        /// </summary>
        private ulong UpperAddressBytes;

        /// <summary>
        /// intel hex record data bytes
        /// </summary>
        private readonly byte[] RecordData;

        /// <summary>
        /// hold the necessary data index
        /// </summary>
        private uint ResultIndex;

        /// <summary>
        /// tell the data start is found
        /// </summary>
        private bool FoundStart;

        /// <summary>
        /// buffer for bytes while reading hex records
        /// </summary>
        private readonly char[] HexByteBuf;

        /// <summary>
        /// constructor of intel hex reader.
        /// simple initializes the parents constructor with the given data
        /// stream, and default members for further data read.
        /// </summary>
        /// <param name="stream"></param>
        public IntelHEX_Reader(FileStream stream) : base(stream)
        {
            UpperAddressBytes = 0;
            // Holds the longest record the length byte allows, 255 data bytes.
            RecordData = new byte[255];
            ResultIndex = 0;
            FoundStart = false;
            // Holds the hex digits of one field; the largest field is the 4 digit address.
            HexByteBuf = new char[5];
        }

        /// <summary>
        /// parse the given line of intel hex record, hand the data to the data
        /// array beginning at the start and fill the record data part of the result.
        /// processes as many bytes from the read data until target length is reached.
        /// return true of all necesarry read bytes are parsed
        /// </summary>
        /// <param name="line">the line to parse</param>
        /// <param name="start">offset within the file</param>
        /// <param name="length">length to read</param>
        /// <param name="result">result buffer array</param>
        /// <returns>true if the read of necessary bytes is done</returns>
        protected override bool ParseHexRecord(string line,
            ulong start, ulong length, byte[] result)
        {
            // Blank lines return null and are skipped without changing any state.
            var record = ParseIntelHexLine(line, RecordData);
            if (record == null)
                return false;
            switch (record.Type)
            {
                case IntelHexRecordType.INTEL_HEX_EXT_LIN_ADDR_RECORD:
                    if (2 != record.Length)
                        throw new HEX_ReaderException(HEX_ReaderException.Code.INV_RECORT_FORMAT, line);
                    // Sets bits 16 to 31 of later data addresses; e.g. data 0x08 0x00 gives upper
                    // address 0x08000000.
                    UpperAddressBytes = (ulong) ((RecordData[0] << 8) + RecordData[1]) << 16;
                    break;
                case IntelHexRecordType.INTEL_HEX_EXT_SEG_ADDR_RECORD:
                    if (2 != record.Length)
                        throw new HEX_ReaderException(HEX_ReaderException.Code.INV_RECORT_FORMAT, line);
                    // A segment value is shifted by 4 bits; e.g. 0x1200 gives base 0x12000.
                    UpperAddressBytes = (ulong) (((RecordData[0] << 8) + RecordData[1]) << 4);
                    break;
                case IntelHexRecordType.INTEL_HEX_DATA_RECORD:
                    //this is the lower range of the hex file record
                    var rangeStart = UpperAddressBytes + record.SubSeqDataAddr;
                    //this is the higher range of the hex file record
                    var rangeEnd = rangeStart + record.Length;

                    //first check if the hex file region is within the needed range
                    if ((start >= rangeStart) && (start < rangeEnd))
                    {
                        //this is the offset within the record to the start address
                        ulong offset = (start - rangeStart);
                        // Bytes from the start offset to the end of the record; e.g. a 16 byte
                        // record at 0x100 with start 0x104 gives offset 4 and 12 bytes.
                        ulong readLength = record.Length - offset;
                        var allFound = false;
                        FoundStart = true;

                        //sur, if record data word and length needed overlap, then read only the amount of 
                        //necessary bytes
                        if ((start + length >= rangeStart) && (start + length <= rangeEnd))
                        {
                            // The whole range lies in this record, so only length bytes are
                            // copied, starting at offset.
                            readLength = length;
                            allFound = true;
                        }

                        //otherwise copy all the available data form the record
                        for (ulong i = 0; (i < readLength) && (ResultIndex < result.Length); i++)
                        {
                            result[ResultIndex] = RecordData[offset + i];
                            ResultIndex++;
                        }

                        if (allFound)
                        {
                            return true;
                        }

                    } //if the record read lies within the needed data, but is not the first record
                    else if ((start + length >= rangeStart) && (start + length <= rangeEnd))
                    {
                        // The range ends inside this record, so only its first bytes up to start +
                        // length are taken.
                        ulong readDataLength = start + length - rangeStart;
                        for (ulong i = 0; (i < readDataLength) && (ResultIndex < result.Length); i++)
                        {
                            result[ResultIndex] = RecordData[i];
                            ResultIndex++;
                        }

                        return true;
                    } //if the record is behind the needed data, but withing once obtained data
                    else if (FoundStart)
                    {
                        // A record that lies fully inside the range is copied completely;
                        // ResultIndex stops at the end of the buffer.
                        for (var i = 0; (i < record.Length) &&
                                        (ResultIndex < result.Length); i++)
                        {
                            result[ResultIndex] = RecordData[i];
                            ResultIndex++;
                        }
                    }
                    break;
                // A start-address record carries no data for the result and is skipped.
                case IntelHexRecordType.INTEL_HEX_START_LIN_ADDR_RECORD:
                    break;
            }

            return false;
        }

        /// <summary>
        /// parses the intel hex record type from the hex files and
        /// optional the data bytes if the record type is a data record,
        /// while storing them in an byte array
        /// </summary>
        /// <param name="line"> the line to read the record from</param>
        /// <param name="bytes">a reference to the bytes array to store the data in</param>
        /// <returns>the parsed intel hex record</returns>
        private IntelHexRecord ParseIntelHexLine(string line, byte[] bytes)
        {
            var parseState = ParseState.HEX_UNDEF;
            // crc adds up all bytes in the record; the total is wrapped to one byte only when it
            // is compared.
            uint hexBufPos = 0, bytesPos = 0, crc = 0;

            if (string.IsNullOrWhiteSpace(line))
                return null;

            var record = new IntelHexRecord();
            foreach (var c in line)
            {
                // Whitespace anywhere in the line is ignored, including between hex digits.
                if (char.IsWhiteSpace(c))
                    continue;

                switch (parseState)
                {
                    case ParseState.HEX_UNDEF:
                        // Every record must start with a colon; anything else on the line is
                        // rejected.
                        if (c != ':')
                            throw new HEX_ReaderException(HEX_ReaderException.Code.INV_REC_START, line);
                        parseState = ParseState.HEX_LEN;
                        break;
                    case ParseState.HEX_LEN:
                        HexByteBuf[hexBufPos] = c;
                        hexBufPos++;
                        if (hexBufPos >= 2)
                        {
                            parseState = ParseState.HEX_ADDR;
                            record.Length = Convert.ToByte(ByteArrayToHexVal(HexByteBuf, hexBufPos));
                            crc += record.Length;
                            hexBufPos = 0;
                        }
                        break;
                    case ParseState.HEX_ADDR:
                        HexByteBuf[hexBufPos] = c;
                        hexBufPos++;
                        if (hexBufPos >= 4)
                        {
                            parseState = ParseState.HEX_TYPE;
                            record.SubSeqDataAddr = Convert.ToUInt16(ByteArrayToHexVal(HexByteBuf, hexBufPos));
                            crc += (byte) (record.SubSeqDataAddr >> 8);
                            crc += (byte) record.SubSeqDataAddr;
                            hexBufPos = 0;
                        }
                        break;
                    case ParseState.HEX_TYPE:
                        HexByteBuf[hexBufPos] = c;
                        hexBufPos++;
                        if (hexBufPos >= 2)
                        {
                            // A record without data goes straight on to its checksum.
                            parseState = record.Length == 0 ? ParseState.HEX_CRC : ParseState.HEX_DATA;
                            var type = Convert.ToByte(ByteArrayToHexVal(HexByteBuf, hexBufPos));
                            // Only types 0, 1, 2, 4 and 5 are accepted.
                            if ((type == 3) || (type > 5))
                                throw new HEX_ReaderException(HEX_ReaderException.Code.INV_TYPE, line);
                            record.Type = (IntelHexRecordType) type;
                            crc += type;
                            hexBufPos = 0;
                        }
                        break;
                    case ParseState.HEX_DATA:
                        HexByteBuf[hexBufPos] = c;
                        hexBufPos++;
                        if (hexBufPos >= 2)
                        {
                            var val = Convert.ToByte(ByteArrayToHexVal(HexByteBuf, hexBufPos));
                            crc += val;
                            if ((bytes != null) && (bytesPos < bytes.Length))
                                bytes[bytesPos] = val;

                            hexBufPos = 0;
                            bytesPos++;
                            if (bytesPos >= record.Length)
                                parseState = ParseState.HEX_CRC;
                        }
                        break;
                    case ParseState.HEX_CRC:
                        HexByteBuf[hexBufPos] = c;
                        hexBufPos++;
                        if (hexBufPos >= 2)
                        {
                            parseState = ParseState.HEX_END;
                            record.Crc = Convert.ToByte(ByteArrayToHexVal(HexByteBuf, hexBufPos));
                            // Two's complement of the byte sum; e.g. bytes that add up to 0x3C
                            // need checksum 0xC4.
                            if ((byte) ((byte) ~crc + 1) != record.Crc)
                                throw new HEX_ReaderException(HEX_ReaderException.Code.CRC_MISSMATCH, line);
                            hexBufPos = 0;
                        }
                        break;
                    default:
                        break;
                }
            }

            // A line that ends before its data or checksum is complete is not a record.
            if (parseState != ParseState.HEX_END)
                throw new HEX_ReaderException(HEX_ReaderException.Code.INV_RECORT_FORMAT, line);
            return record;
        }

        /// <summary>
        /// convert an array of bytes into a long value representing a number.
        /// the template argument type is used to flag if bytes are numbers also 
        /// descripted as letters.
        /// </summary>
        /// <param name="val">the character array</param>
        /// <param name="fillLevel">how many sigits of the value are field</param>
        /// <returns>the resulting number</returns>
        private long ByteArrayToHexVal(char[] val, uint fillLevel)
        {
            // Uses the digit count and not the buffer size; the buffer is never empty here.
            if (val.Length < 1)
                return 0;

            long mul = 1;
            long result = 0;
            // The last digit counts least; e.g. "1A" gives 1*16 + 10 = 26.
            for (long i = fillLevel - 1; i >= 0; i--)
            {
                var currByte = val[i];
                result += mul * GetValForHexChar(currByte);
                mul *= 16; // hex value
            }

            return result;
        }

        /// <summary>
        /// get the value of a character which is interpreted as number and not character
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private long GetValForHexChar(char c)
        {
            // Char.IsDigit also accepts non-ASCII decimal digits, which then give values that are
            // not 0 to 9.
            if (Char.IsDigit(c))
                return c - '0';

            if (!Char.IsLetter(c))
                throw new FormatException("given char is not a valid number symbol");

            switch (c)
            {
                case 'a':
                case 'A':
                    return 0xa;
                case 'b':
                case 'B':
                    return 0xb;
                case 'c':
                case 'C':
                    return 0xc;
                case 'd':
                case 'D':
                    return 0xd;
                case 'e':
                case 'E':
                    return 0xe;
                case 'f':
                case 'F':
                    return 0xf;
                default:
                    throw new FormatException("given char is not a valid number symbol");
            }
        }
    }
}
