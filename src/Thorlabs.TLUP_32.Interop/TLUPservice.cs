namespace Thorlabs.TLUP_32.Interop
{
    /// <summary>
    /// TLUPservice specific codes for the instrument driver of Thorlabs USB Powermeter.
    /// </summary>
    public class TLUPservice : TLUP
    {
        /// <summary>
        /// Gets the ViChar buffer size needed to hold the power meter calibration message.
        /// </summary>
        public static int CalibrationMessageLength
        {
            // The size is fixed at 256, so a ViChar buffer for the calibration message is always
            // allocated with exactly this length.
            get { return 256; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="instrumentHandle">Instrument handle to be filled by TLUP service</param>
        public TLUPservice(System.IntPtr instrumentHandle)
            : base(instrumentHandle)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="resourceName">USB address to a Thorlabs USB Power meter.</param>
        /// <param name="queryID">If true, the Instrument driver performs an ID Query on the Thorlabs USB Power meter at the address to verify that it is an appropriate instrument..</param>
        /// <param name="resetDevice">If true, the Instrument driver resets the Thorlabs USB Power meter to a known state</param>
        public TLUPservice(string resourceName, bool queryID, bool resetDevice)
            : base(resourceName, queryID, resetDevice)
        {
        }


        /// <summary>
        /// Flags to allow special behavior to be initiated from a service application.
        /// </summary>
        [global::System.FlagsAttribute]
        public enum ServiceFlags : byte
        {
            /// <summary>
            /// No special behavior.
            /// </summary>
            None = (byte)0,
            /// <summary>
            /// The power meter will use one 16-bit ADC as opposed to the two 12-bit ADCs otherwise used to preserve backwards compatibility of calibration with the PM100 series and other Thorlabs optical power meters.  
            /// </summary>
            NewADC = (byte)1,
        }
        /// <summary>
        /// Flags to control temperature controller settings
        /// </summary>
        public enum TECcurrentDirection : int
        {
            /// <summary>
            /// Cool Down (inverted current polarity).
            /// </summary>
            Cool = 0,

            /// <summary>
            /// Heat (normal current polarity).
            /// </summary>
            Heat = 1,
        }

        /// <summary>
        /// Flags to control the amount of access that a user has at the time of calling mothods.
        /// </summary>
        public enum AccessLevel : byte
        {
            /// <summary>
            /// User is 0, the lowest value; the access levels run from 0 to 3 in this order.
            /// </summary>
            User = (byte)0,
            /// <summary>
            /// Calibrate is 1, one step above User.
            /// </summary>
            Calibrate = (byte)1,
            /// <summary>
            /// Adjust is 2, above Calibrate.
            /// </summary>
            Adjust = (byte)2,
            /// <summary>
            /// Device is 3, the highest value; unlike ServiceFlags, this enum has no Flags
            /// attribute, so each value is one level, not a bit to combine.
            /// </summary>
            Device = (byte)3,
        }
    }
}
