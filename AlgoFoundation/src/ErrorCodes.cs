/*
 * Lists the error codes that algorithms raise under the device facility, giving each a Description
 * text that readers of DescriptionAttribute can show as its message. Most codes run in a hex
 * sequence from 0x01 upward, with two decimal values set apart.
 */
using System.ComponentModel;
using ViperExceptions;

namespace AlgoFoundation
{
    /// <summary>
    /// Places every code below under the Device facility of the imported exception type's facility
    /// list.
    /// </summary>
    [ErrorCodeDeclaration(FacilityType = ViperException.Facilities.Device)]
    public enum ErrorCodes
    {
        [Description("Hardware Error")]
        HARDWARE_ERR = 0x00000001,
        [Description("Algorithm Logic Error")]
        ALGORITHM_ERR = 0x00000002,
        [Description("Dut failed BlankCheck")]
        BLANKCHECK_ERR = 0x00000003,
        /// <summary>
        /// Despite its name, this code's text describes a device that stopped responding and timed
        /// out.
        /// </summary>
        [Description("DUT is not responding - Timed out")]
        WSM_BUSY_ERR = 0x00000004,
        [Description("VPP is out of range")]
        VPP_RANGE_ERR = 0x00000005,
        [Description("Dut failed Programming")]
        PROGRAM_ERR = 0x00000006,
        [Description("Dut failed Protection")]
        PROTECT_ERR = 0x00000007,
        [Description("Error, attempted to program a locked block")]
        LOCKED_BLOCK_ERR = 0x00000008,
        [Description("Error, command seqence error")]
        COMMAND_SEQ_ERR = 0x00000009,
        [Description("Dut failed Erase")]
        BLOCK_ERASE_ERR = 0x0000000a,
        [Description("Dut failed Verify")]
        VERIFY_ERR = 0x0000000b,
        [Description("Dut failed Load from Master")]
        READ_ERR = 0x0000000c,
        [Description("Dut failed ID Check")]
        IDCHECK_ERR = 0x0000000d,
        [Description("Checksum error")]
        CHECKSUM_ERR = 0x0000000e,
        [Description("Error while accessing a file")]
        FILE_IO_ERR = 0x0000000f,
        [Description("Error, SN not available")]
        SERIALIZE_ERR = 0x00000010,
        [Description("Dut failed Secure")]
        SECURE_ERR = 0x00000011,
        [Description("Dut failed during Power Up")]
        POWERUP_ERR = 0x00000012,
        [Description("Dut failed during Power Down")]
        POWERDOWN_ERR = 0x00000013,
        [Description("Invalid value from Dut")]
        DUT_PARAMETER_ERR = 0x00000014,
        /// <summary>
        /// These two codes use decimal 100 and 101 outside the hex run; since 0x64 is 100,
        /// extending the run past 0x63 would collide with them, and C# accepts duplicate enum
        /// values without error.
        /// </summary>
        [Description("Dut failed continuity")]
        DutContinuityFailed = 100,
        [Description("A defined pin in the driver was not found")]
        ContinuityPinNotFound = 101,
        /// <summary>
        /// The hex run resumes here at 0x15, the value right after DUT_PARAMETER_ERR's 0x14, so
        /// declaration order no longer matches numeric order.
        /// </summary>
        [Description("Error while writing to the SD card")]
        SdWriteError = 0x00000015,
        [Description("SD card is not responding - Timed out")]
        SdTimeout = 0x00000016,
        [Description("Error while reading from the SD card")]
        SdReadError = 0x00000017,
        [Description("SD card answered with an illegal command response")]
        SdResponseIllegalCommand = 0x00000018,
        [Description("CMD or DATA line not low after the voltage switch")]
        CmdOrDataLineNotLow = 0x00000019,
        [Description("Operation failed")]
        OperationFailed = 0x0000001a,
        [Description("Programmer API call failed")]
        ApiFail = 0x0000001b,
        [Description("Seek to the data range failed")]
        SeekFailure = 0x0000001c,
        [Description("Driver failed to initialize the device")]
        DriverInitializeError = 0x0000001d,
        [Description("Buffer size exceeded")]
        BufferSizeExceeded = 0x0000001e,
        /// <summary>
        /// Last code in the run; the next unused value in this sequence is 0x20.
        /// </summary>
        [Description("Invalid memory region")]
        InvalidRegion = 0x0000001f
    }
}
