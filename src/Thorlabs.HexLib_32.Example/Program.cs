/*
 * Command-line example that reads a byte range from an Intel HEX file and prints it as hex bytes.
 * When the range length equals VersionInfo.VERINFO_SIZE, it also parses and prints the bytes as
 * version info, optionally validated against a signature. It returns 0 on success and 1 on bad
 * usage, a short file or a caught error.
 */
using System;
using System.IO;

namespace Thorlabs.HexLib_32.Example
{
    /// <summary>
    /// Example: reads a byte range from an Intel HEX file and, for a 64 byte range, the version
    /// info it holds. Usage: Thorlabs.HexLib_32.Example file.hex startAddress length [signature]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Thorlabs.HexLib_32.Example.exe file.hex startAddress length [signature]");
                return 1;
            }
            // A "0x" prefix selects base 16, which Convert accepts with the prefix: "0x40" gives
            // 64, "40" gives 40.
            var start = Convert.ToUInt64(args[1], args[1].StartsWith("0x") ? 16 : 10);
            var length = Convert.ToUInt64(args[2], args[2].StartsWith("0x") ? 16 : 10);
            try
            {
                byte[] data;
                using (var reader = new IntelHEX_Reader(File.OpenRead(args[0])))
                    data = reader.ReadHexFile(start, length);
                if (data == null)
                {
                    Console.WriteLine("The file ends before the whole range.");
                    return 1;
                }
                Console.WriteLine(BitConverter.ToString(data).Replace("-", " "));
                if (length == VersionInfo.VERINFO_SIZE)
                {
                    var info = new VersionInfo(data);
                    if (args.Length > 3)
                        info.Validate(args[3]);
                    Console.WriteLine(info);
                }
                return 0;
            }
            catch (Exception ex) when (ex is HEX_ReaderException || ex is VersionInfoException || ex is IOException)
            {
                // Appends the offending HEX line when the exception carries one.
                Console.WriteLine(ex.Message + ((ex as HEX_ReaderException)?.Line is string line ? ": " + line : ""));
                return 1;
            }
        }
    }
}
