namespace Sd
{
    /// <summary>
    /// This class provides the command indices for the SD card.
    /// </summary>
    public class SdCommand
    {
        /// <summary>
        /// Encodes the CMD0 index.
        /// </summary>
        public static byte GoIdle { get { return 0x00; } }

        /// <summary>
        /// Encodes the CMD1 index.
        /// </summary>
        public static byte SendOpCond { get { return 0x01; } }

        /// <summary>
        /// Encodes the CMD2 index.
        /// </summary>
        public static byte SendCid { get { return 0x02; } }

        /// <summary>
        /// Encodes the CMD3 index.
        /// </summary>
        public static byte SendRca { get { return 0x03; } }

        /// <summary>
        /// Encodes the CMD6 index.
        /// </summary>
        public static byte SwitchFunc { get { return 0x06; } }

        /// <summary>
        /// Encodes the CMD7 index.
        /// </summary>
        public static byte SelectCard { get { return 0x07; } }

        /// <summary>
        /// Encodes the CMD8 index.
        /// </summary>
        public static byte SendExtCsd { get { return 0x08; } }

        /// <summary>
        /// Encodes the CMD8 index.
        /// </summary>
        public static byte SendIntCond { get { return 0x08; } }

        /// <summary>
        /// Encodes the CMD9 index.
        /// </summary>
        public static byte SendCsd { get { return 0x09; } }

        /// <summary>
        /// Encodes the CMD11 index.
        /// </summary>
        public static byte VoltSwitch { get { return 0x0B; } }

        /// <summary>
        /// Encodes the CMD12 index.
        /// </summary>
        public static byte StopTrans { get { return 0x0C; } }

        /// <summary>
        /// Encodes the CMD13 index.
        /// </summary>
        public static byte SendStatus { get { return 0x0D; } }

        /// <summary>
        /// Encodes the CMD15 index.
        /// </summary>
        public static byte GoInactive { get { return 15; } }

        /// <summary>
        /// Encodes the CMD17 index.
        /// </summary>
        public static byte ReadBlock { get { return 0x11; } }

        /// <summary>
        /// Encodes the CMD18 index.
        /// </summary>
        public static byte ReadMultiBlock { get { return 0x12; } }

        /// <summary>
        /// Encodes the CMD19 index.
        /// </summary>
        public static byte SendTuningBlock { get { return 0x13; } }

        /// <summary>
        /// Encodes the CMD23 index.
        /// </summary>
        public static byte SetBlockCount { get { return 0x17; } }

        /// <summary>
        /// Encodes the CMD24 index.
        /// </summary>
        public static byte WriteBlock { get { return 0x18; } }

        /// <summary>
        /// Encodes the CMD25 index.
        /// </summary>
        public static byte WriteMultBlock { get { return 0x19; } }

        /// <summary>
        /// Encodes the CMD32 index.
        /// </summary>
        public static byte CMD32_EraseWrBlkStart { get { return 0x20; } }

        /// <summary>
        /// Encodes the CMD33 index.
        /// </summary>
        public static byte CMD33_EraseWrBlkEnd { get { return 0x21; } }

        /// <summary>
        /// Encodes the CMD35 index.
        /// </summary>
        public static byte CMD35_EraseGroupStart { get { return 0x23; } }

        /// <summary>
        /// Encodes the CMD36 index.
        /// </summary>
        public static byte CMD36_EraseGroupEnd { get { return 0x24; } }

        /// <summary>
        /// Encodes the CMD38 index.
        /// </summary>
        public static byte CMD38_Erase { get { return 0x26; } }

        /// <summary>
        /// Encodes the CMD42 index.
        /// </summary>
        public static byte CardUnlock { get { return 0x2A; } }

        /// <summary>
        /// Encodes the CMD55 index.
        /// </summary>
        public static byte AppCmd { get { return 0x37; } }

        /// <summary>
        /// Encodes the CMD56 index.
        /// </summary>
        public static byte CMD56 { get { return 0x38; } }

        /// <summary>
        /// Encodes the CMD58 index.
        /// </summary>
        public static byte SendOpCondReg { get { return 0x3A; } }

        /// <summary>
        /// Encodes the CMD4 index.
        /// </summary>
        public static byte RunCmd { get { return 0x04; } }
    }


    /// <summary>
    /// This class provides the command indices for the "app" application primary command.
    /// </summary>
    public class SdAppCommand
    {
        ///<summary>
        /// Encodes the ACMD6 index.
        /// </summary>
        public static byte SetBusWidth { get { return 0x06; } }

        /// <summary>
        /// Encodes the ACMD41 index.
        /// </summary>
        public static byte SendOpCond { get { return 0x29; } }

        /// <summary>
        /// Encodes the ACMD51 index.
        /// </summary>
        public static byte SendScr { get { return 0x33; } }
    }
}
