/*
 * Drives library operations directly against SimulatedSdApi and inspects the card's state
 * afterwards. It covers the two-step voltage switch, the FPGA latch register per socket and clock,
 * blank checking across ranges, and the ID check's size comparison. None of these go through a
 * driver's Init.
 */
using System;
using System.Linq;
using AlgoFoundation;
using AlgoSdHc;
using DataIO.Viper.DriverBase.Driver;
using Example;
using Sd;
using SdPhy;
using ViperExceptions;
using Xunit;

namespace Tests
{
    /// <summary>The operations no driver registers.</summary>
    public class LibraryOperationTests
    {
        [Fact]
        public void VoltChangeSetsTheIoRailTo18VoltsAndRestartsTheClock()
        {
            var card = new SimulatedSdApi(HostRun.Card("sdsa08g"));
            // Starting at 3.3 V with the clock stopped lets the assertions see each step's change.
            card.VioPowerUp(3.3f);
            card.StopClock();

            // The first step lowers the IO rail to 1.8 V and leaves the clock stopped; only the
            // second step restarts it.
            new SdVoltChange(card).Run();
            Assert.Equal((1.8f, false), (card.VioVoltage, card.ClockRunning));
            new SdVoltChangeP2(card).Run();
            Assert.True(card.ClockRunning);
        }

        /// <summary>
        /// DutId and clock decide the latch value; for socket 9 at 1 MHz the register reads 0.
        /// </summary>
        [Theory]
        [InlineData(1, SdClock.Sd1MHz, 0x09000088)]
        [InlineData(2, SdClock.Mhz50, 0x08000033)]
        [InlineData(9, SdClock.Sd1MHz, 0)]
        public void FpgaTimingWritesTheSocketsLatchValueLessOneUnlessAt1Mhz(int dutId, SdClock clock, long latch)
        {
            var card = new SimulatedSdApi(HostRun.Card("sdsa08g"));

            new AlgoSdFpgaTiming(card, new SdParameters { DutId = dutId }, clock).Run();
            Assert.Equal(latch, card.GetLatchRegisterValue());
        }

        [Fact]
        public void BlankCheckPassesABlankRangeAndNamesItselfInAFailure()
        {
            var card = new SimulatedSdApi(HostRun.Card("sdsa08g"));
            var blankCheck = new SdHcBlankCheckOperation(card, new SdParameters { SdHc = true });
            // This is a 16-page region of 512-byte pages, and the ranges below start at page 4.
            var region = new MemoryRegion("User", 16, 512, 0, 0xFF);
            var slice = new MultiSlice { NumberOfSlices = 2, Data = new byte[1024] };
            // The card moves data through HostBuffer, so it must point at the slice buffer the
            // blank check reads.
            card.HostBuffer = slice.Data;

            blankCheck.BeginRange(region, 4);
            // Starting a second range before EndRange fails with SeekFailure, so BeginRange and
            // EndRange must come in pairs.
            Assert.Equal(ErrorCodes.SeekFailure, Assert.Throws<ViperException>(() => blankCheck.BeginRange(region, 4)).Code);
            // Two blank pages pass EndWrite without an error.
            blankCheck.BeginWrite(slice);
            blankCheck.EndWrite(slice);
            blankCheck.EndRange(new[] { 0 });

            // Writes one 512-byte block straight to the card at block 5 with byte 9 set to 0x5A,
            // so that block is no longer blank.
            card.SendCommand(SdCommand.WriteMultBlock, 5, SdResponseType.R1, false);
            card.HostBuffer = new byte[512];
            card.HostBuffer[9] = 0x5A;
            card.BeginWriteData(1, 512);
            // HostBuffer goes back to the slice buffer before the blank check reads again.
            card.HostBuffer = slice.Data;
            blankCheck.BeginRange(region, 4);
            blankCheck.BeginWrite(slice);
            var error = Assert.Throws<ViperException>(() => blankCheck.EndWrite(slice));
            Assert.Equal(ErrorCodes.ApiFail, error.Code);
            // The failure names the bad page and offset and shows the expected blank value 0x00
            // against the value read.
            Assert.Equal("Page: 0 - BlankCheck failed at page 5, offset 9: expected 0x00, read 0x5A", error.Message);
            // After a failed EndWrite, a new range can begin without calling EndRange first.
            blankCheck.BeginRange(region, 4);
        }

        [Fact]
        public void IdCheckIsBypassedWhenSimulatedAndChecksTheSizeOtherwise()
        {
            // Simulate skips the check entirely, so the null API is never touched.
            var parameters = new SdParameters { Simulate = true, NumUserPages = 15522816, ChipId = new byte[] { 3 } };
            var idCheck = new SdHcIdCheckOperation(null, parameters);
            idCheck.Run();

            parameters.Simulate = false;
            // An all-zero CSD gives a device size of 0 pages, which cannot match NumUserPages.
            parameters.Csd = new byte[16];
            var error = Assert.Throws<ViperException>(idCheck.Run);
            Assert.Equal(ErrorCodes.DriverInitializeError, error.Code);
            Assert.StartsWith("Memory size from device: 0x0 in pages", error.Message);
        }
    }
}
