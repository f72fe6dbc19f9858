using System;
using System.Text;

namespace Thorlabs.HexLib_32
{
    /// <summary>
    /// Raised while reading or validating version info; the message comes from the code's entry in
    /// the description table.
    /// </summary>
    public class VersionInfoException : System.Exception
    {
        /// <summary>
        /// an emeration of the known exception codes
        /// </summary>
        public enum Code
        {
            LABEL_MISSMATCH,
            DEV_SIGNATURE_MISSMATCH,
            TO_SHORT
        }

        /// <summary>
        /// English description texts for the code enum values
        /// in order as given in the @ref Enum Code
        /// </summary>
        private static readonly string[] enDescription =
        {
            "Version info unique label missmatch",
            "Version info unique device signature missmatch",
            "File end before complete version info"
        };

        /// <summary>
        /// the code property of this exception instance
        /// </summary>
        public Code ExcCode { get; }

        /// <summary>
        /// Constructor which creates an exception of the given type
        /// it uses the description of the code to create the exception description
        /// </summary>
        /// <param name="code">the unique code describing the exception</param>
        public VersionInfoException(Code code) : base(enDescription[(int) code])
            => ExcCode = code;
    }

    /// <summary>
    /// Fixed 64 byte version block: 4 label bytes, 6 signature bytes, one major byte, one byte
    /// holding minor and subminor, then 52 text bytes.
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// size fo the full version info in bytes
        /// </summary>
        public static readonly uint VERINFO_SIZE = 64;

        /// <summary>
        /// size of the label of the version info in byte
        /// </summary>
        private static readonly uint VERINFO_LABEL_SIZE = 4;

        /// <summary>
        /// size of the signautre of the version info in byte
        /// </summary>
        private static readonly uint VERINFO_SIGNATURE_SIZE = 6;

        /// <summary>
        /// size of the text of the version info in byte
        /// </summary>
        private static readonly uint VERINFO_TEXT_SIZE =
            VERINFO_SIZE - (2 + VERINFO_LABEL_SIZE + VERINFO_SIGNATURE_SIZE);

        /// <summary>
        /// bytes of the unique label
        /// </summary>
        private readonly byte[] Label;

        /// <summary>
        /// the minor and subminor version number combined in one byte
        /// </summary>
        private readonly byte VerMinurSubMinor;

        /// <summary>
        /// flag if the read version info seems to be valid
        /// </summary>
        public bool IsValid { get; internal set; }

        /// <summary>
        /// the device signature which identifies the object code
        /// for which this version info is written to the file
        /// </summary>
        public string Signature { get; internal set; }

        /// <summary>
        /// the plain text version of the device firmware version
        /// should reflec the signature
        /// </summary>
        public string Text { get; internal set; }

        /// <summary>
        /// the major version ID of the firmware version
        /// </summary>
        private byte VerMajor { get; set; }


        /// <summary>
        /// constructor of a Version info object
        /// which reads version information from the given data data
        /// </summary>
        /// <param name="data">the ocntigous bytes of the version info</param>
        public VersionInfo(byte[] data)
        {
            // Checked before the length test so that a null array gives ArgumentNullException and
            // not the short-data error.
            if (null == data)
                throw new ArgumentNullException();

            // Longer arrays are accepted; only the first 64 bytes are read.
            if (data.Length < VERINFO_SIZE)
                throw new VersionInfoException(VersionInfoException.Code.TO_SHORT);


            // Stays false until Validate succeeds, so ToString reports the info as invalid until
            // then.
            IsValid = false;
            //Parse the version info from the data array which should not be null
            Label = new byte[VERINFO_LABEL_SIZE + 1];
            // One byte more than the field so a zero terminator always follows the copied bytes,
            // even when the field is full.
            var signature = new byte[VERINFO_SIGNATURE_SIZE + 1];
            var version = new byte[VERINFO_TEXT_SIZE + 1];

            //now build version info components from given location
            Buffer.BlockCopy(data, 0,
                Label, 0,
                (int) VERINFO_LABEL_SIZE);

            Buffer.BlockCopy(data, (int) VERINFO_LABEL_SIZE,
                signature, 0,
                (int) VERINFO_SIGNATURE_SIZE);

            // The major version sits right after label and signature, at offset 10; the packed
            // minor/subminor byte is at offset 11.
            VerMajor = data[VERINFO_LABEL_SIZE + VERINFO_SIGNATURE_SIZE];
            VerMinurSubMinor = data[VERINFO_LABEL_SIZE + VERINFO_SIGNATURE_SIZE + 1];

            // Text starts at offset 12 and runs 52 bytes, up to the end of the 64 byte block.
            Buffer.BlockCopy(data, (int) (VERINFO_LABEL_SIZE + VERINFO_SIGNATURE_SIZE + 2),
                version, 0,
                (int) VERINFO_TEXT_SIZE);

            // Each field is cut at its first zero byte, so padding in the file does not appear in
            // the strings.
            Text = CStringCpy(version);
            Signature = CStringCpy(signature);
        }

        /// <summary>
        /// validate the read version info, label and device signature must match
        /// </summary>
        /// <param name="signature">the unique device signature</param>
        public void Validate(string signature)
        {
            // Only the first three label bytes are checked; the fourth byte may hold anything.
            if ((Label[0] != 'T')
                || (Label[1] != 'L')
                || (Label[2] != 'M'))
            {
                throw new VersionInfoException(VersionInfoException.Code.LABEL_MISSMATCH);
            }
            // The comparison is ordinal and case sensitive; a signature that differs only in case
            // is rejected.
            if (!string.Equals(Signature, signature))
            {
                throw new VersionInfoException(VersionInfoException.Code.DEV_SIGNATURE_MISSMATCH);
            }
            IsValid = true;
        }

        /// <summary>
        /// read the minor version from the version info bittwiddle array
        /// </summary>
        /// <returns></returns>
        public byte VerMinor() => (byte) ((VerMinurSubMinor >> 4) & 0x0F);


        /// <summary>
        /// read the sub minor version from the version info 
        /// bittwiddle array
        /// </summary>
        /// <returns></returns>
        public byte VerSubMinor() => (byte) (VerMinurSubMinor & 0x0F);


        /// <summary>
        /// The version numbers are only shown after Validate succeeds.
        /// </summary>
        public override string ToString()
        {
            if (!IsValid)
                return "Invalid version info";

            return "Version info: "
                   + Signature + ", "
                   + "<" + VerMajor + "," + VerMinor() + "," + VerSubMinor() + "> "
                   + Text;
        }

        /// <summary>
        /// Two infos are equal when major, minor and subminor match; signature and text are
        /// ignored.
        /// </summary>
        public override bool Equals(Object obj)
        {
            //Check for null and compare run-time types.
            if (obj == null || GetType() != obj.GetType()) return false;

            var info = (VersionInfo) obj;
            return (info.VerMajor == VerMajor) && (info.VerMinor() == VerMinor()) &&
                   (VerSubMinor() == info.VerSubMinor());
        }

        /// <summary>
        /// Uses only the version bytes, so objects that are equal always get the same hash.
        /// </summary>
        public override int GetHashCode()
            => VerMajor.GetHashCode() - VerMinurSubMinor.GetHashCode();

        /// <summary>
        /// Turns each byte into one char until the first zero byte; with no zero, the whole array
        /// is used.
        /// </summary>
        private string CStringCpy(byte[] bytes)
        {
            var ret = new StringBuilder();
            foreach (var b in bytes)
            {
                if (b == 0)
                    return ret.ToString();
                ret.Append((char) b);
            }
            return ret.ToString();
        }
    }
}
