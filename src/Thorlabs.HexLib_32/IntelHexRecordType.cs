/*
 * Lists Intel HEX record kinds, each value being the record-type byte of a hex line.
 */
namespace Thorlabs.HexLib_32
{
    public enum IntelHexRecordType : int
    {
        INTEL_HEX_DATA_RECORD           = 0x00,
        INTEL_HEX_EOF_RECORD            = 0x01,
        INTEL_HEX_EXT_SEG_ADDR_RECORD   = 0x02,
        /// <summary>
        /// Its data gives the upper 16 address bits for the data records that follow.
        /// </summary>
        INTEL_HEX_EXT_LIN_ADDR_RECORD   = 0x04,
        INTEL_HEX_START_LIN_ADDR_RECORD = 0x05,
    }
}
