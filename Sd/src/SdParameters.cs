/*
 * Holds the per-DUT settings and card data that the Sd operations share, with defaults set in the
 * constructor. Operations write card registers and flags into it (Rca, Cid, Csd, SdHc, Sd20) and
 * read clock, mode, width and timeout settings from it. Its helpers send CMD13, CMD32, CMD33 and
 * CMD38 through an ISdApi. They check the 32-bit response status against a mask, log through the
 * class logger and throw ViperException on failure. A further helper writes hex dumps of buffers
 * to the log.
 */
using System;
using DataIO.Logger;
using Sd;
using SdPhy;
using System.Text;
using ViperExceptions;
using AlgoFoundation;




namespace Sd
{
    /// <summary>
    /// This class provides the SdParameters for the algorithms.
    /// </summary>
    [Serializable]
    public class SdParameters
    {
        /// <summary>
        /// constructor
        /// </summary>
        public SdParameters()
        {
            CommandResponseClocks = 64;
            ClockDelay = 250;
            DataWidth = SdDataWidth.Bit4;
            SizeInPages = 0;
            PageSize = 512;
            // The Rca stays 0 until SdBusSpeedChange stores the CMD3 result here.
            Rca = 0;
            SdHc = false;
            Sd20 = false;
            IoVoltage = SdVoltage.V3_3;
            BusyTimeoutMs = 500;
            InitTimeoutMs = 3000;
            DataMode = SdDataMode.SDR;
            // With this default clock, SdBusSpeedChange runs its SDR200 tuning sweep.
            ClockSpeed = SdClock.Mhz180Sdr200;
            Simulate = false;
            IsHsType = false;
            MfgId = 0x00;
            ChipId = new byte[] { 0xDE, 0xAD, 0xC0, 0xDE, 0xDE, 0xAD, 0xC0, 0xDE, 0xDE, 0xAD, 0xC0, 0xDE, 0xDE, 0xAD, 0xC0, 0xDE };
            ChipErase = false;
            NumUserPages = 0;
            EraseTimeoutMs = 20000;
            DutId = 0;
            JobType = CsdJobOperation.DefaultReadLfmSelection;
        }

        /// <summary>
        /// Count of clocks while waiting for a response.
        /// </summary>
        public int CommandResponseClocks { get; set; }

        public int ClockDelay { get; set; }

        public long SizeInPages { get; set; }

        public long PageSize { get; set; }

        /// <summary>
        /// Bounds the busy wait after CMD7 and is passed to EndVerifyData.
        /// </summary>
        public long BusyTimeoutMs { get; set; }

        /// <summary>
        /// SdInitOperation reads this before ACMD41 to choose its argument, then overwrites it from
        /// the card's reply.
        /// </summary>
        public bool SdHc { get; set; }

        public bool Sd20 { get; set; }

        /// <summary>
        /// Deadline for the ACMD41 retry loop in SdInitOperation.
        /// </summary>
        public long InitTimeoutMs { get; set; }

        public byte[] Cid { get; set; }

        public byte[] Csd { get; set; }

        public byte[] Scr { get; set; }

        /// <summary>
        /// Relative card address.
        /// </summary>
        public uint Rca { get; set; }

        /// <summary>
        /// Data mode (sdr/ddr).
        /// </summary>
        public SdDataMode DataMode { get; set; }

        /// <summary>
        /// Clock speed.
        /// </summary>
        public SdClock ClockSpeed { get; set; }

        public SdDataWidth DataWidth { get; set; }

        public SdVoltage IoVoltage { get; set; }

        public bool Simulate { get; set; }

        public bool IsHsType { get; set; }

        public byte MfgId { get; set; }

        public byte[] ChipId { get; set; }

        public bool ChipErase { get; set; }

        public long NumUserPages { get; set; }

        public long EraseTimeoutMs { get; set; }

        /// <summary>
        /// Appears in exception messages and log lines as DUT followed by this number.
        /// </summary>
        public int DutId { get; set; }

        public CsdJobOperation JobType { get; set; }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Return the command error code
        /// </summary>
        public UInt32 GetErrorCodeValue(SdResponse resp)
        {
            // Assembles the first four response bytes little-endian, byte 0 lowest: bytes 00 09 00
            // 00 give 0x00000900. ResponseData must hold at least four bytes.
            return ((UInt32)(resp.ResponseData[0]) +
                    (((UInt32)(resp.ResponseData[1])) << 8) +
                    (((UInt32)(resp.ResponseData[2])) << 16) +
                    (((UInt32)(resp.ResponseData[3])) << 24));
        }

        /// <summary>
        /// Execute a CMD13 and log the status value
        /// </summary>
        public void GetStatus(SdPhy.ISdApi api)
        {
            SdResponse response;
            response = api.SendCommand(SdCommand.SendStatus, Rca, SdResponseType.R1, false);
            Logger.Info("   CMD13 Status = 0x{0:X8}", GetErrorCodeValue(response));
        }

        /// <summary>
        /// Send CMD33 and check the error code
        /// </summary>
        public void WriteCmd33EndEraseBlk(SdPhy.ISdApi api, UInt32 endEraseGroup)
        {
            SdResponse response;

            response = api.SendCommand(SdCommand.CMD33_EraseWrBlkEnd, endEraseGroup, SdResponseType.R1, false);
            // The non-short-circuit | evaluates both sides. Failure means any bit set under the
            // mask, or a status other than Ok. The value is then logged, CMD13 status is logged,
            // and the exception is thrown.
            if (((GetErrorCodeValue(response) & 0xFAD80000) != 0) |
                (response.Status != SdResponseStatus.Ok))
            {
                Logger.Info("  CMD33 @ 0x{0:X8} - Stat (31-0): {1:X8} ", endEraseGroup, GetErrorCodeValue(response));
                GetStatus(api);
                throw new ViperException(ErrorCodes.SdWriteError, String.Format(" Error CMD 36 - Error Code: 0x{0:X8}", GetErrorCodeValue(response)));
            }
        }

        /// <summary>
        /// Send CMD32 and check the error code
        /// </summary>
        public void WriteCmd32StartEraseBlk(SdPhy.ISdApi api, UInt32 startEraseGroup)
        {
            SdResponse response;
            response = api.SendCommand(SdCommand.CMD32_EraseWrBlkStart, startEraseGroup, SdResponseType.R1, false);
            if (((GetErrorCodeValue(response) & 0xFAD80000) != 0) |
                (response.Status != SdResponseStatus.Ok))
            {
                Logger.Info("  CMD32 @ 0x{0:X8} - Stat (31-0): {1:X8} ", startEraseGroup, GetErrorCodeValue(response));
                GetStatus(api);
                throw new ViperException(ErrorCodes.SdWriteError, String.Format(" Error CMD 35 - Error Code: 0x{0:X8}", GetErrorCodeValue(response)));
            }
        }

        /// <summary>
        /// Send CMD38 and check the error code
        /// </summary>
        public void WriteCmd38Erase(SdPhy.ISdApi api, UInt32 argument)
        {
            SdResponse response;
            // CMD38 waits on an R1b response and is checked against a different mask. Unlike CMD32
            // and CMD33, it logs no CMD13 status on failure.
            response = api.SendCommand(SdCommand.CMD38_Erase, argument, SdResponseType.R1b, true);
            if (((GetErrorCodeValue(response) & 0x2D88000) != 0) |
                (response.Status != SdResponseStatus.Ok))
            {
                Logger.Info("  CMD38 - arg = 0x{0:X8} - Stat (31-0): {1:X8} ", argument, GetErrorCodeValue(response));
                throw new ViperException(ErrorCodes.SdWriteError, String.Format(" Error CMD 38 - Error Code: 0x{0:X8}", GetErrorCodeValue(response)));
            }
        }

        /// <summary>
        /// Write buffer to log file
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            // The start text is logged on its own line, then the bytes as two-digit hex, 64 to a
            // line. 130 bytes give lines of 64, 64 and 2, and a null or empty buffer logs only the
            // start text.
            StringBuilder sb = new StringBuilder();
            sb.Append(startText);
            Logger.Info(sb.ToString());
            sb.Clear();
            int len = 0;
            if (buffer != null)
            {
                foreach (byte b in buffer)
                {
                    sb.Append(String.Format("{0:X2} ", b));
                    len++;
                    if (len == 64)
                    {
                        Logger.Info(sb.ToString());
                        sb.Clear();
                        len = 0;
                    }
                }
            }
            // Flushes the last partial line, if any.
            if (len != 0)
            {
                Logger.Info(sb.ToString());
            }
        }

        /// <summary>
        /// Log the text with the DUT Id
        /// </summary>
        /// <param name="text"></param>
        public void WriteToLog(string text)
        {
            Logger.Info("DUT{0} - {1}", DutId, text);
        }

    }
}
