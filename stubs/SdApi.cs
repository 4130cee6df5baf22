// Stand-in for the programmer's SD interface (SdPhy): the members and types the drivers use.
// SimulatedSdApi.cs beside it is the card behind it.
namespace SdPhy
{
    public enum SdResponseType { NoResponse, R1, R1b, R2, R3, R6, R7 }

    public enum SdResponseStatus { Ok, Timeout, CrcError }

    public enum SdClock { Clock400, Mhz4, Sd1MHz, SdV11, Mhz45Sdr50, Mhz50, Clock52, ClockDs, Mhz180Sdr200 }

    public enum SdDataMode { SDR, DDR, SdSw }

    public enum SdDataWidth { Bit4 = 4, Eight = 8 }

    public enum SdVoltage { V1_8, V3_3 }

    /// <summary>Bits of a CMD18 / CMD25 status as byte 3 (bits 31..24) holds them.</summary>
    public enum SdCmd25Response { AddressOutOfRange = 0x80 }

    /// <summary>A command's response: ResponseData holds its bits lowest byte first.</summary>
    public class SdResponse
    {
        public SdResponseStatus Status { get; set; }
        public byte[] ResponseData { get; set; }
    }

    public class SdApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
    }

    public interface ISdApi
    {
        SdClock ClockSpeed { set; }
        SdDataMode DataMode { set; }
        SdDataWidth DataWidth { set; }
        bool SimulateData { set; }

        SdResponse SendCommand(byte command, SdResponseType responseType, bool isAppCommand);
        SdResponse SendCommand(byte command, uint argument, SdResponseType responseType, bool isAppCommand);
        bool WaitForCardNotBusy(long timeoutMs);
        bool ReadPin(string pinName);
        void StartClock();
        void StopClock();

        void VccPowerUp(float voltage);
        void VioPowerUp(float voltage);
        void VioAdjOnlyPowerUp(float voltage);
        void VccPowerDown();
        void VioPowerDown();

        void ReadPageWithFifoNoCrc(ref byte[] buffer, bool wideBus);
        void SetTuningValue(uint value);
        void SetLatchRegisterValue(uint value);
        long GetLatchRegisterValue();

        SdApiResponse BeginWriteData(int numberOfSlices, long pageSize);
        SdApiResponse EndWriteData(long timeoutMs);
        SdApiResponse BeginVerifyData(int numberOfSlices, long pageSize, long sliceSize, long sliceOffset);
        SdApiResponse EndVerifyData(long timeoutMs, long reserved);
        void ReadData(int numberOfSlices, long sliceSize, byte[] data, long timeoutMs);
    }
}
