using System;


namespace Thorlabs.TLUP_32.Interop
{
    #region Common
    /// <summary>
    /// Contains definitions for constants used by the native driver interop.
    /// </summary>
    public class Constants
    {
        #region Statics
        /// <summary>
        /// unchecked is required because these hex values exceed int.MaxValue; the bits are kept
        /// and the results are negative, e.g. 0x80000000 becomes int.MinValue.
        /// </summary>
        internal const int InstrError = unchecked((int)(0x80000000));
        internal const int InstrWarningOffset = unchecked((int)(0x3FFC0900));
        internal const int InstrErrorOffset = unchecked((int)(0xBFFC0900));

        /// <summary>
        /// Maximum number of input channels.
        /// </summary>
        public const Int32 MaxChannelCount = 8;

        /// <summary>
        /// Maximum number of channel offsets.
        /// </summary>
        public const Int32 MaxChannelCountOffsets = 8;

        //Extended operation modes
        public const UInt32 ExtendedOperationModesArrayLength = 32;
        /// <summary>
        /// Each entry of an extended operation modes array holds one of these two byte values.
        /// </summary>
        public const Byte ExtendedOperationModeIsSet = 0xFF;
        public const Byte ExtendedOperationModeIsNotSet = 0x00;
        #endregion
    }
    #endregion
}
