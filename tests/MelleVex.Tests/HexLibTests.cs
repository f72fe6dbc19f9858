/*
 * Tests the Intel HEX reader and the VersionInfo block. Record builds valid records with their
 * checksum, and Read writes lines to a temp file and reads an address range from it. The tests
 * check that a range spanning several records behind an extended-address record comes back byte
 * for byte, and that each bad line raises its own error code with the line attached. VersionBlock
 * builds 64-byte blocks for the VersionInfo checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Thorlabs.HexLib_32;
using Xunit;

namespace MelleVex.Tests
{
    public class HexLibTests
    {
        /// <summary>One Intel HEX record with its checksum.</summary>
        private static string Record(int type, int address, params byte[] data)
        {
            // Header order is byte count, address high byte, address low byte, record type; the
            // data follows.
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            // The subtraction binds before the mask, so this is (0x100 − sum) & 0xFF; e.g.
            // Record(1, 0) sums to 1 and gives ":00000001FF".
            var crc = (byte)(0x100 - bytes.Sum(b => b) & 0xFF);
            return ":" + string.Concat(bytes.Concat(new[] { crc }).Select(b => b.ToString("X2")));
        }

        private static byte[] Read(ulong start, ulong length, params string[] lines)
        {
            // GetTempFileName creates the file, and WriteAllLines then replaces its contents.
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            using (var reader = new IntelHEX_Reader(new FileStream(path, FileMode.Open)))
                return reader.ReadHexFile(start, length);
        }

        /// <summary>
        /// Values are cast to byte, so the ranges used here (up to 48) stay unchanged.
        /// </summary>
        private static byte[] Range(int from, int count) => Enumerable.Range(from, count).Select(i => (byte)i).ToArray();

        [Fact]
        public void ReadsARangeSpreadOverSeveralRecordsBehindAnExtendedAddress()
        {
            // The type 4 record sets the upper address to 0x0800, so the three 16-byte records
            // cover 0x08000000 to 0x0800002F with values 0 to 47.
            var lines = new[] {
                Record(4, 0, 0x08, 0x00),
                Record(0, 0x0000, Range(0, 16)),
                Record(0, 0x0010, Range(16, 16)),
                Record(0, 0x0020, Range(32, 16)),
                Record(1, 0) };
            // Offset 4 for 40 bytes spans all three records and returns values 4 to 43.
            Assert.Equal(Range(4, 40), Read(0x08000004, 40, lines));
            // 0x28 is offset 40, so 8 bytes end exactly at the last byte of the third record.
            Assert.Equal(Range(40, 8), Read(0x08000028, 8, lines)); // ends with the last record
            // An upper address with its top bit set, and no end-of-file record; 8 bytes at offset
            // 4 give values 4 to 11.
            Assert.Equal(Range(4, 8), Read(0x80000004, 8, Record(4, 0, 0x80, 0x00), Record(0, 0, Range(0, 16))));
        }

        /// <summary>
        /// The line without a colon fails first; ":0100000000FE" and ":00000001FE" sum to 1 and
        /// need FF, so their checksums are wrong; ":00000003FD" has a correct checksum, so only
        /// type 3 is rejected; ":10001000101112" promises 16 data bytes but holds 3.
        /// </summary>
        [Theory]
        [InlineData("10000000", HEX_ReaderException.Code.INV_REC_START)]
        [InlineData(":0100000000FE", HEX_ReaderException.Code.CRC_MISSMATCH)]
        [InlineData(":00000003FD", HEX_ReaderException.Code.INV_TYPE)]
        [InlineData(":10001000101112", HEX_ReaderException.Code.INV_RECORT_FORMAT)]
        [InlineData(":00000001FE", HEX_ReaderException.Code.CRC_MISSMATCH)]
        public void RejectsABadLineAndNamesIt(string line, HEX_ReaderException.Code code)
        {
            var ex = Assert.Throws<HEX_ReaderException>(() => Read(0, 1, line));
            Assert.Equal(code, ex.ExcCode);
            // The exception must carry the offending line exactly as written.
            Assert.Equal(line, ex.Line);
        }

        private static byte[] VersionBlock(string label)
        {
            var block = new byte[64];
            // The label is 4 characters, so the "UPTEMP" signature sits at bytes 4 to 9 and the
            // values at 10 and 11 follow directly.
            Encoding.ASCII.GetBytes(label + "UPTEMP").CopyTo(block, 0);
            // Bytes 10 and 11 (1 and 0x23) are what the expected "<1,2,3>" below is built from.
            block[10] = 1;
            block[11] = 0x23;
            Encoding.ASCII.GetBytes("upTEMP firmware").CopyTo(block, 12);
            return block;
        }

        [Fact]
        public void VersionInfoValidatesAndShowsItsParts()
        {
            var info = new VersionInfo(VersionBlock("TLM\0"));
            // Before Validate the block reads as invalid, even though its contents are correct.
            Assert.Equal("Invalid version info", info.ToString());
            info.Validate("UPTEMP");
            Assert.Equal("Version info: UPTEMP, <1,2,3> upTEMP firmware", info.ToString());
        }

        [Fact]
        public void VersionInfoRefusesWrongLabelSignatureAndShortData()
        {
            // Changing only the label's first character gives a label mismatch.
            Assert.Equal(VersionInfoException.Code.LABEL_MISSMATCH,
                Assert.Throws<VersionInfoException>(() => new VersionInfo(VersionBlock("XLM\0")).Validate("UPTEMP")).ExcCode);
            // The block says UPTEMP while UPTEC1 is asked for, so the label passes and the
            // signature fails.
            Assert.Equal(VersionInfoException.Code.DEV_SIGNATURE_MISSMATCH,
                Assert.Throws<VersionInfoException>(() => new VersionInfo(VersionBlock("TLM\0")).Validate("UPTEC1")).ExcCode);
            // 63 bytes is one short of the 64-byte block, and the constructor already rejects it,
            // before Validate.
            Assert.Equal(VersionInfoException.Code.TO_SHORT,
                Assert.Throws<VersionInfoException>(() => new VersionInfo(new byte[63])).ExcCode);
        }
    }
}
