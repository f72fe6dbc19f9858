/*
 * Constants for the interop layer: internal status-code bases, channel limits, and the length and
 * flag bytes of the extended operation mode array.
 */
using System;

namespace Thorlabs.TLUP_64.Interop
{
    public class Constants
    {
        #region Error/warning constants

        /// <summary>
        /// unchecked lets these values above Int32.MaxValue compile; InstrError is negative, and
        /// InstrErrorOffset equals InstrError plus InstrWarningOffset (0x80000000 + 0x3FFC0900 =
        /// 0xBFFC0900).
        /// </summary>
        internal const Int32 InstrError = unchecked((Int32)0x80000000);
        internal const Int32 InstrWarningOffset = unchecked((Int32)0x3FFC0900);
        internal const Int32 InstrErrorOffset = unchecked((Int32)0xBFFC0900);

        #endregion

        #region Scope

        public const int MaxChannelCount = 8;
        public const int MaxChannelCountOffsets = 8;

        public const UInt32 ExtendedOperationModesArrayLength = 32;
        /// <summary>
        /// A set entry is 255 and an unset entry is 0.
        /// </summary>
        public const byte ExtendedOperationModeIsSet = byte.MaxValue;
        public const byte ExtendedOperationModeIsNotSet = 0;

        #endregion
    }
}
