/*
 * Checks the rules the SD and eMMC operations follow, mostly through SdApiProbe, which records
 * every call to the simulated card and can rewrite its answers. It covers which tuning tap is
 * chosen, which switch and bus-mode arguments are sent, how init fails on unsuitable cards, where
 * ranges start and stop, and which status bits fail an erase command. Tests read back the recorded
 * SendCommand arguments for each command index.
 */
using System.Linq;
using AlgoFoundation;
using AlgoSdHc;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;
using ViperExceptions;
using Xunit;

namespace Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// ORs the 32-bit value into the first four response bytes, low byte first; for example,
        /// 0x00008000 sets bit 7 of byte 1. Existing bits are kept, so this only adds flags.
        /// </summary>
        private static SdResponse WithStatus(object response, uint bits)
        {
            var r = (SdResponse)response;
            r.ResponseData[0] |= (byte)bits; r.ResponseData[1] |= (byte)(bits >> 8);
            r.ResponseData[2] |= (byte)(bits >> 16); r.ResponseData[3] |= (byte)(bits >> 24);
            return r;
        }

        [Fact]
        public void TuningDelayIsTheTapFarthestFromTheBadOnesAroundTheRing()
        {
            // With no bad taps, the choice is tap 0.
            Assert.Equal(0, SdBusSpeedChange.MaxDistanceFromBadIndices(new int[0]));
            // With taps 10-12 bad, 43 lies 31 taps past 12 and 31 taps before 10 when counting
            // wraps at 64.
            Assert.Equal(43, SdBusSpeedChange.MaxDistanceFromBadIndices(new[] { 10, 11, 12 }));
            // Bad taps 63, 0 and 1 straddle the wrap; 32 is 31 taps from both 1 and 63.
            Assert.Equal(32, SdBusSpeedChange.MaxDistanceFromBadIndices(new[] { 63, 0, 1 }));
        }

        [Fact]
        public void TuningSweepSetsEachLaneAndACommonDelayPulledToOneSideOfTheWrap()
        {
            // Lanes 0-3 fail at taps 20-27 (best delay 55), lanes 4-7 at taps 40-47 (best 11).
            var probe = SdApiProbe.Over("sdsa08g");
            // The probe corrupts only reads taken while all eight lane bits in the low byte are
            // set. Lanes 0-3 see a 0x0F flip and lanes 4-7 a 0xF0 flip, each only inside its own
            // failing tap band.
            probe.Answer = (name, args, result) =>
            {
                uint value = probe.Card.TuningValue;
                // The tap is bits 10-14, with bit 17 adding 32; for example, 0x2C10 decodes to tap
                // 11.
                int tap = (int)((value >> 10) & 31) + (int)((value >> 17) & 1) * 32;
                if (name == "ReadPageWithFifoNoCrc" && (value & 0xFF) == 0xFF && tap >= 20 && tap < 48 && (tap < 28 || tap >= 40))
                {
                    var buffer = (byte[])args[0];
                    // Flipping the first 64 bytes is enough to make the read differ from what the
                    // card holds.
                    for (int i = 0; i < 64; i++)
                        buffer[i] ^= (byte)(tap < 28 ? 0x0F : 0xF0);
                }
                return result;
            };

            new SdBusSpeedChange(probe.Api, new SdParameters { ClockSpeed = SdClock.Mhz180Sdr200, DataMode = SdDataMode.SDR }).Run();

            // The card receives exactly two SwitchFunc commands, in this order.
            Assert.Equal(new uint[] { 2, 0x80FFFFF3 }, probe.Arguments(SdCommand.SwitchFunc));
            // After the 64 sweep writes, each lane is set on its own through a one-hot low byte,
            // then one common value with no lane bits is written. Lanes 4-7 get tap 11.
            Assert.Equal(new uint[] { 0x0001, 0x0002, 0x0004, 0x0008, 0x2C10, 0x2C20, 0x2C40, 0x2C80, 0x1500 },
                probe.Calls.Where(c => c.Name == "SetTuningValue").Skip(64).Select(c => (uint)c.Args[0]));
        }

        [Theory]
        [InlineData(SdClock.Mhz50, 0x80FFFFF1)]
        [InlineData(SdClock.Mhz45Sdr50, 0x80FFFFF2)]
        public void SdrClockSwitchesTheCardToItsAccessMode(SdClock clock, uint argument)
        {
            var probe = SdApiProbe.Over("sdsa08g");

            new SdBusSpeedChange(probe.Api, new SdParameters { ClockSpeed = clock, DataMode = SdDataMode.SDR }).Run();
            // Only the second SwitchFunc argument differs between the two clocks.
            Assert.Equal(new uint[] { 2, argument }, probe.Arguments(SdCommand.SwitchFunc));
        }

        [Theory]
        [InlineData(SdDataWidth.Eight, SdDataMode.SDR, 0x03B70200)]
        [InlineData(SdDataWidth.Eight, SdDataMode.DDR, 0x03B70600)]
        [InlineData(SdDataWidth.Bit4, SdDataMode.SDR, 0x03B70100)]
        public void EmmcInitSwitchesTheBusModeForWidthAndDataRate(SdDataWidth width, SdDataMode mode, uint argument)
        {
            var probe = SdApiProbe.Over("emmc64g");
            var parameters = new SdParameters { DataWidth = width, DataMode = mode, IoVoltage = SdVoltage.V1_8 };

            new EmmcInitOperation(probe.Api, parameters).Run();
            // The first SwitchFunc argument is the same for every width and data rate; the second
            // carries the bus mode.
            Assert.Equal(new uint[] { 0x03B90100, argument }, probe.Arguments(SdCommand.SwitchFunc));
            // Init leaves the relative card address in Parameters for later commands.
            Assert.Equal(0x10000u, parameters.Rca);
        }

        [Theory]
        [InlineData("emmc64g", ErrorCodes.SdTimeout, "DUT7: CMD8 - card timed out")]
        [InlineData("sd-standard", ErrorCodes.SdResponseIllegalCommand, "DUT7: ACMD41 - card isn't SDHC/SDXC.")]
        public void SdInitFailsOnACardWithoutCmd8OrHighCapacity(string card, ErrorCodes code, string message)
        {
            var parameters = new SdParameters { DutId = 7, SdHc = true };
            // DutId 7 appears at the start of each message.
            var error = Assert.Throws<ViperException>(new SdInitOperation(new SimulatedSdApi(HostRun.Card(card)), parameters).Run);

            // The eMMC card times out at CMD8, while the standard-capacity SD card gets past CMD8
            // and is rejected at ACMD41 as not SDHC/SDXC.
            Assert.Equal(code, error.Code);
            Assert.StartsWith(message, error.Message);
        }

        [Fact]
        public void WriteAndVerifyStopAtAnAddressPastTheCardsEnd()
        {
            var card = new SimulatedSdApi(HostRun.Card("sdsa08g"));
            var parameters = new SdParameters { SdHc = true };
            // The region is larger than the card, so the card itself rejects the start address.
            var region = new MemoryRegion("User", 15523841, 512, 0, 0xFF);

            var write = Assert.Throws<ViperException>(() => new SdWriteOperation(card, parameters).BeginRange(region, 15523840));
            // Write and verify report the same card status under different error codes, each
            // message prefixed with the start page.
            Assert.Equal((ErrorCodes.OperationFailed, "Page: 15523840 - ADDRESS_OUT_OF_RANGE"), (write.Code, write.Message));
            var verify = Assert.Throws<ViperException>(() => new SdVerifyOperation(card, parameters).BeginRange(region, 15523840));
            Assert.Equal((ErrorCodes.SdReadError, "Page: 15523840 - ADDRESS_OUT_OF_RANGE"), (verify.Code, verify.Message));
            // One page lower, the range starts without an error.
            new SdWriteOperation(card, parameters).BeginRange(region, 15523839);
        }

        [Theory]
        [InlineData("sd-standard", false, 1536u)]
        [InlineData("sdsa08g", true, 3u)]
        public void RangesStartAtAByteAddressOrABlockAddress(string card, bool sdHc, uint address)
        {
            var probe = SdApiProbe.Over(card);
            var parameters = new SdParameters { SdHc = sdHc };
            var region = new MemoryRegion("User", 16, 512, 0, 0xFF);

            // For start page 3, SdHc sends the block number 3; otherwise it sends the byte address
            // 3 × 512 = 1536.
            new SdWriteOperation(probe.Api, parameters).BeginRange(region, 3);
            new SdReadOperation(probe.Api, parameters).BeginRange(region, 3);
            new SdVerifyOperation(probe.Api, parameters).BeginRange(region, 3);
            Assert.Equal(new[] { address }, probe.Arguments(SdCommand.WriteMultBlock));
            // Read and verify both open a multi-block read at the same address, and write opens
            // one multi-block write.
            Assert.Equal(new[] { address, address }, probe.Arguments(SdCommand.ReadMultiBlock));
        }

        [Theory]
        [InlineData(32, 0x00008000u, 0x80000000u)]
        [InlineData(33, 0x00008000u, 0x00080000u)]
        [InlineData(38, 0x80000000u, 0x00008000u)]
        public void EraseCommandsFailOnlyOnTheStatusBitsTheirMaskHolds(byte command, uint passes, uint fails)
        {
            var probe = SdApiProbe.Over("sdsa08g");
            var parameters = new SdParameters();
            // The lambda reads bits each time it is called, so changing bits below changes the
            // card's answer without a new probe.
            uint bits = passes;
            probe.Answer = (name, args, result) => name == "SendCommand" && (byte)args[0] == command ? WithStatus(result, bits) : result;
            // Commands 32 and 33 set the erase start and end blocks and 38 runs the erase, each
            // with its own status mask.
            System.Action erase = command == 32 ? () => parameters.WriteCmd32StartEraseBlk(probe.Api, 0)
                : command == 33 ? () => parameters.WriteCmd33EndEraseBlk(probe.Api, 0)
                : () => parameters.WriteCmd38Erase(probe.Api, 0);

            // A status bit outside the command's mask lets the command pass.
            erase();
            bits = fails;
            // A bit inside the mask fails the command with SdWriteError.
            Assert.Equal(ErrorCodes.SdWriteError, Assert.Throws<ViperException>(erase).Code);
        }

        [Fact]
        public void EraseThatOutlastsItsTimeOutFails()
        {
            var probe = SdApiProbe.Over("sdsa08g");
            // Every busy wait is forced to return true, and with that answer the erase ends in the
            // time-out asserted below.
            probe.Answer = (name, args, result) => name == "WaitForCardNotBusy" ? true : result;
            var driver = new SdHcWesternDigital { SdApi = probe.Api, DutId = 2 };
            // Init must run first to build EraseOperation on the probe's API.
            driver.Init();

            var error = Assert.Throws<ViperException>(driver.EraseOperation.Run);
            Assert.Equal((ErrorCodes.SdTimeout, "DUT2: Trim Erase Time out error."), (error.Code, error.Message));
            // The erase end is the region's last block: 15522816 slices less one gives 15522815.
            Assert.Equal(new[] { 15522815u }, probe.Arguments(SdCommand.CMD33_EraseWrBlkEnd));
        }
    }
}
