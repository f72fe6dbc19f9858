using System;

namespace Thorlabs.DFULib_32
{
    /// <summary>
    /// Device exception; some codes have no text in the table and need the constructor that takes a
    /// message.
    /// </summary>
    public class DFU_DeviceException : System.Exception
    {
        /// <summary>
        /// an emeration of the known exception codes
        /// </summary>
        public enum Code
        {
            /// <summary>
            /// Order must match the description table, since the code value is used as the index
            /// into it.
            /// </summary>
            NO_SUCH_DEVICE,
            GENERIC_ERR,
            RESPONSE_LENGTH_UNEXPECTED,
            ENDPOINT_STALL_ERR,
            RESPONSE_PARAM_RANGE_ERR,
            RESPONSE_TYPE_UNEXPECTED
        };

        /// <summary>
        /// English description texts for the code enum values
        /// in order as given in the @ref Enum Code
        /// </summary>
        private static readonly string[] enDescription =
        {
            null,
            null,
            "Response length missmatch",
            null,
            "USB Response parameter out of range",
            "Respone type missmatch"
        };

        /// <summary>
        /// Constructor which creates an exception of the given type
        /// it uses the description of the code to create the exception description
        /// </summary>
        /// <param name="code">the unique code describing the exception</param>
        public DFU_DeviceException(Code code) : base(enDescription[(int) code])
            => ExcCode = code;

        /// <summary>
        /// Constructor which creates an exception of the given type but
        /// does not change the message given as additional parameter
        /// </summary>
        /// <param name="code">the unique code describing the exception</param>
        public DFU_DeviceException(Code code, string message) : base(message)
            => ExcCode = code;

        /// <summary>
        /// the code property of this exception instance
        /// </summary>
        public Code ExcCode { get; }
    }
}
