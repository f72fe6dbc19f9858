namespace Thorlabs.TLUP_64.Interop
{
    using System;

    /// <summary>
    /// A high-level object that enables C#, Visual Basic.NET, or managed C++ programmer
    /// to use Thorlabs.TLUP_64.dll in a manner similar to other .NET namespaces.
    /// </summary>
    public class TLUPservice : TLUP
    {
        /// <summary>
        /// Fixed at 256 for every call and shared by all instances.
        /// </summary>
        public static int CalibrationMessageLength
        {
            get { return 256; }
        }

        #region Ctor's...
        /// <summary>
        /// Initializes a new instance of the <see cref="TLUPservice"/> class.
        /// </summary>
        public TLUPservice(IntPtr instrumentHandle)
            : base(instrumentHandle)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TLUPservice"/> class.
        /// </summary>
        /// <param name="resourceName">VISA resource name of the form USB[0-9]::0x1313::0x8072::P00#[::INSTR],
        /// where # is 0 or 1.</param>
        /// <param name="queryID">True to send an identification query to the attached instrument. The query
        /// verifies that the instrument is supported by this driver.</param>
        /// <param name="resetDevice">True to reset the instrument to a factory defined state.</param>
        public TLUPservice(string resourceName, bool queryID, bool resetDevice)
            : base(resourceName, queryID, resetDevice)
        {
        }

        #endregion

        #region Enums...
        /// <summary>
        /// Access Level.
        /// </summary>
        public enum AccessLevel : byte
        {
            /// <summary>
            /// Members take implicit values 0 to 3 in declaration order, so inserting or reordering
            /// members changes the number that each level maps to.
            /// </summary>
            User,
            Calibrate,
            Adjust,
            Device,
        }

        /// <summary>
        /// Service flags.
        /// </summary>
        [Flags]
        public enum ServiceFlags : byte
        {
            None = 0,
            /// <summary>
            /// NewADC takes the implicit value 1. Any further flag needs an explicit power of two,
            /// because the next implicit value would be 2 and the one after that 3, which overlaps
            /// existing bits.
            /// </summary>
            NewADC,
        }

        /// <summary>
        /// Direction of TEC current.
        /// </summary>
        public enum TECcurrentDirection : Int32
        {
            /// <summary>
            /// Cool is 0 and Heat is 1 by declaration order.
            /// </summary>
            Cool,
            Heat
        }
        #endregion
    }
}
