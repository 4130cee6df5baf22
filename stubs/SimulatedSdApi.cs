// Stand-in for the programmer's SD interface and the card in its socket: one SD or eMMC card, made from
// a card file (stubs/cards/*.card: type=sd|emmc, cid= and csd= as 32 hex digits of bits 127..0,
// sectors=). It answers the commands the drivers send, holds written blocks sparsely (a block never
// written or erased reads as zeros) and keeps rails, clock, latch register and tuning value as set.
// No timing, no CRC, no card state machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SdPhy
{
    public class SimulatedSdApi : ISdApi
    {
        private const uint Rca = 0x0001;
        private const uint TransferStateReady = 0x900;   // CURRENT_STATE tran, READY_FOR_DATA
        private const uint AddressOutOfRange = 0x80000000;

        // The 4-bit tuning block a card sends for CMD19.
        private static readonly byte[] TuningPattern = Convert.FromHexString(
            "FF0FFF00FFCCC3CCC33CCCFFFEFFFEEFFFDFFFDDFFFBFFFBBFFF7FFF77F7BDEF" +
            "FFF0FFF00FFCCC3CCC33CCCFFFEFFFEEFFFDFFFDDFFFBFFFBBFFF7FFF77F7BDE");

        private readonly bool _emmc;
        private readonly byte[] _cid;
        private readonly byte[] _csd;
        private readonly long _sectors;
        private readonly Dictionary<long, byte[]> _blocks = new Dictionary<long, byte[]>();
        private bool _appCommand;
        private byte[] _dataBlock;
        private long _readPointer;
        private long _writePointer;
        private long _eraseStart;
        private long _eraseEnd;
        private string _verifyError;
        private uint _latch;

        public SimulatedSdApi(string cardFile)
        {
            var values = File.ReadAllLines(cardFile).Where(l => l.Contains('=') && !l.StartsWith("#"))
                             .Select(l => l.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            _emmc = values["type"] == "emmc";
            _cid = Convert.FromHexString(values["cid"]).Reverse().ToArray();
            _csd = Convert.FromHexString(values["csd"]).Reverse().ToArray();
            _sectors = long.Parse(values["sectors"]);
        }

        /// <summary>The programmer's data path: the pages the host hands over before each write or verify.</summary>
        public byte[] HostBuffer { get; set; }

        public SdClock ClockSpeed { get; set; }
        public SdDataMode DataMode { get; set; }
        public SdDataWidth DataWidth { get; set; }
        public bool SimulateData { get; set; }
        public bool ClockRunning { get; private set; }
        public float VccVoltage { get; private set; }
        public float VioVoltage { get; private set; }
        public uint TuningValue { get; private set; }

        /// <summary>Cards above 2 GB take block addresses, smaller ones byte addresses.</summary>
        private bool HighCapacity { get { return _sectors > 4194304; } }

        public SdResponse SendCommand(byte command, SdResponseType responseType, bool isAppCommand)
        {
            return SendCommand(command, 0, responseType, isAppCommand);
        }

        public SdResponse SendCommand(byte command, uint argument, SdResponseType responseType, bool isAppCommand)
        {
            bool acmd = _appCommand;
            _appCommand = false;
            switch (command)
            {
                case 0:
                    // CMD0 gets an Ok response with no bytes here, while an SD card sends no
                    // response to CMD0.
                    return new SdResponse { Status = SdResponseStatus.Ok, ResponseData = new byte[0] };
                case 1 when _emmc:
                case 41 when acmd && !_emmc:
                    // R3 carries no CRC: ready, capacity and the 1.8 V acceptance the argument asks for.
                    uint ocr = 0x80FF8000 | (HighCapacity ? 0x40000000u : 0) | (argument & 0x01000000);
                    return new SdResponse { Status = SdResponseStatus.CrcError, ResponseData = Bits(ocr) };
                case 2:
                    return new SdResponse { Status = SdResponseStatus.Ok, ResponseData = (byte[])_cid.Clone() };
                case 9:
                    return new SdResponse { Status = SdResponseStatus.Ok, ResponseData = (byte[])_csd.Clone() };
                case 3:
                    return Status(Rca << 16);
                case 8 when !_emmc:
                    return Status(argument & 0xFFF);   // echoes VHS and the check pattern
                case 55 when !_emmc:
                    _appCommand = true;
                    return Status(TransferStateReady | 0x20);
                case 6:
                    // The status echoes any group 1 function the argument asks for, even one it
                    // lists as unsupported, and switch mode changes nothing; an SD card reports
                    // 0xF in that field for a function it cannot switch to.
                    if (!_emmc && !acmd)
                        _dataBlock = SwitchStatus(argument);
                    return Status(TransferStateReady);
                case 19:
                    _dataBlock = TuningPattern;
                    return Status(TransferStateReady);
                case 7:
                case 11:
                case 12:
                case 13:
                    return Status(TransferStateReady);
                case 18:
                    _readPointer = Block(argument);
                    return Status(TransferStateReady | (_readPointer >= _sectors ? AddressOutOfRange : 0));
                case 25:
                    _writePointer = Block(argument);
                    return Status(TransferStateReady | (_writePointer >= _sectors ? AddressOutOfRange : 0));
                case 32:
                    _eraseStart = Block(argument);
                    return Status(TransferStateReady);
                case 33:
                    _eraseEnd = Block(argument);
                    return Status(TransferStateReady);
                case 38:
                    // Erased blocks are dropped and read back as zeros; an SD card may instead
                    // read erased data as all ones, as its SCR states.
                    foreach (long block in _blocks.Keys.Where(b => b >= _eraseStart && b <= _eraseEnd).ToList())
                        _blocks.Remove(block);
                    return Status(TransferStateReady);
                default:
                    return new SdResponse { Status = SdResponseStatus.Timeout };
            }
        }

        private long Block(uint address)
        {
            return HighCapacity ? address : address / 512;
        }

        private static byte[] Bits(uint value)
        {
            return new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        private static SdResponse Status(uint value)
        {
            return new SdResponse { Status = SdResponseStatus.Ok, ResponseData = Bits(value) };
        }

        /// <summary>CMD6's 512-bit status: 100 mA, group 1 functions 0-4 supported, the function asked for.</summary>
        private static byte[] SwitchStatus(uint argument)
        {
            var status = new byte[64];
            status[1] = 0x64;
            status[12] = 0x80;
            status[13] = 0x1F;
            status[16] = (byte)(argument & 0xF);
            return status;
        }

        private byte[] Page(long block)
        {
            byte[] page;
            return _blocks.TryGetValue(block, out page) ? page : new byte[512];
        }

        public bool WaitForCardNotBusy(long timeoutMs)
        {
            return false;
        }

        public bool ReadPin(string pinName)
        {
            return false;
        }

        public void StartClock()
        {
            ClockRunning = true;
        }

        public void StopClock()
        {
            ClockRunning = false;
        }

        public void VccPowerUp(float voltage)
        {
            VccVoltage = voltage;
        }

        public void VioPowerUp(float voltage)
        {
            VioVoltage = voltage;
        }

        public void VioAdjOnlyPowerUp(float voltage)
        {
            VioVoltage = voltage;
        }

        public void VccPowerDown()
        {
            VccVoltage = 0;
            _appCommand = false;
            _dataBlock = null;
        }

        public void VioPowerDown()
        {
            VioVoltage = 0;
        }

        public void ReadPageWithFifoNoCrc(ref byte[] buffer, bool wideBus)
        {
            if (_dataBlock != null)
                Array.Copy(_dataBlock, buffer, Math.Min(_dataBlock.Length, buffer.Length));
            _dataBlock = null;
        }

        public void SetTuningValue(uint value)
        {
            TuningValue = value;
        }

        public void SetLatchRegisterValue(uint value)
        {
            _latch = value;
        }

        public long GetLatchRegisterValue()
        {
            return _latch;
        }

        public SdApiResponse BeginWriteData(int numberOfSlices, long pageSize)
        {
            for (int i = 0; i < numberOfSlices; i++)
            {
                var page = new byte[pageSize];
                Array.Copy(HostBuffer, i * pageSize, page, 0, pageSize);
                _blocks[_writePointer++] = page;
            }
            return new SdApiResponse();
        }

        public SdApiResponse EndWriteData(long timeoutMs)
        {
            return new SdApiResponse();
        }

        public SdApiResponse BeginVerifyData(int numberOfSlices, long pageSize, long sliceSize, long sliceOffset)
        {
            _verifyError = null;
            for (int i = 0; i < numberOfSlices; i++, _readPointer++)
            {
                byte[] page = Page(_readPointer);
                for (int j = 0; j < pageSize && _verifyError == null; j++)
                {
                    if (page[j] != HostBuffer[i * pageSize + j])
                        _verifyError = string.Format("Verify failed at page {0}, offset {1}: expected 0x{2:X2}, read 0x{3:X2}",
                            _readPointer, j, HostBuffer[i * pageSize + j], page[j]);
                }
            }
            return new SdApiResponse();
        }

        public SdApiResponse EndVerifyData(long timeoutMs, long reserved)
        {
            return new SdApiResponse { Fail = _verifyError != null, ResponseString = _verifyError ?? string.Empty };
        }

        public void ReadData(int numberOfSlices, long sliceSize, byte[] data, long timeoutMs)
        {
            for (int i = 0; i < numberOfSlices; i++)
                Array.Copy(Page(_readPointer++), 0, data, i * sliceSize, sliceSize);
        }
    }
}
