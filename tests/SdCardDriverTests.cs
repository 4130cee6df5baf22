/*
 * Runs the SD card driver through HostRun on simulated cards and checks which operations report ok
 * or FAILED. It then drives the driver object directly for erase control and queue building. The
 * card persists across runs within one HostRun, so later flows see what earlier ones programmed or
 * erased. The image file is rewritten between runs to change what is expected.
 */
using System.IO;
using System.Linq;
using AlgoFoundation;
using AlgoSdHc;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using ViperExceptions;
using Xunit;

namespace Tests
{
    public class SdCardDriverTests
    {
        private const string Driver = "SdHcWesternDigital";

        /// <summary>
        /// Keeps only status lines: those ending in ": ok" or containing FAILED.
        /// </summary>
        private static string[] Lines(HostRun host)
        {
            return host.Output.Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith(": ok") || l.Contains("FAILED")).ToArray();
        }

        [Fact]
        public void ProgramFlowStartsTheCardChecksItsIdAndProgramsAndVerifies()
        {
            var host = new HostRun("sdsa08g", HostRun.Image(5000, 3));

            Assert.Equal(0, host.Run(Driver, "program"));
            // The program flow runs the voltage switch and bus speed change, then the ID check and
            // CID update, then programming with its verify; Print CSD is not among them.
            Assert.Equal(new[] { "Power Up: ok", "Initialize - Signaling Voltage Switch: ok", "Initialize - Bus Speed Change: ok",
                                 "SD card ID check - CID: ok", "CID update: ok", "Program: ok", "Verify: ok", "Power Down: ok" },
                Lines(host));
        }

        [Fact]
        public void VerifyFlowPassesOnTheProgrammedCardAndNamesTheFirstDifferingPage()
        {
            byte[] image = HostRun.Image(4096, 4);
            var host = new HostRun("sdsa08g", image);
            Assert.Equal(0, host.Run(Driver, "program", "verify"));
            // Print CSD reports in the program-and-verify run.
            Assert.Contains("Print CSD: ok", host.Output);

            // Flips byte 7 of page 2, image offset 2 × 512 + 7 = 1031, so the card no longer
            // matches the image there.
            image[2 * 512 + 7] ^= 0xFF;
            File.WriteAllBytes(host.ImagePath, image);
            // A failed operation makes the exit code 1.
            Assert.Equal(1, host.Run(Driver, "verify"));
            // The failure line gives the error code name and its text, then the page and offset of
            // the first difference, with the image byte expected and the card byte read.
            Assert.Equal("Verify: FAILED SdReadError (Error while reading from the SD card) Page: 0 - Verify failed at page 2, offset 7: "
                         + string.Format("expected 0x{0:X2}, read 0x{1:X2}", image[1031], image[1031] ^ 0xFF), Lines(host).Last());
        }

        [Fact]
        public void EraseSelectionBlanksTheCardUnlessAReadJobSkipsIt()
        {
            // 1536 bytes fill three pages; the new image fills one.
            byte[] old = HostRun.Image(1536, 5), image = HostRun.Image(512, 6);
            var host = new HostRun("sdsa08g", old);
            Assert.Equal(0, host.Run(Driver, "program"));
            File.WriteAllBytes(host.ImagePath, image);
            // With erase selected, the card is blanked before programming, so old pages 1 and 2 do
            // not survive.
            Assert.Equal(0, host.Run(Driver, "program", "JobBceProcessEnum=Erase"));
            Assert.Contains("Device Chip Erase: ok", host.Output);

            File.WriteAllBytes(host.ImagePath, new byte[1536]);
            Assert.Equal(0, host.Run(Driver, "read"));
            // Reading three pages returns the new page followed by two pages of zeros, so the
            // erase leaves zeros.
            Assert.Equal(image.Concat(new byte[1024]), File.ReadAllBytes(host.ImagePath));

            // This driver object uses the same simulated card, so its erase acts on what the host
            // runs see.
            var driver = new SdHcWesternDigital { SdApi = host.Sim };
            driver.Init();
            // After "algo_read" the erase operation answers ok and its next Run leaves the card
            // unchanged, so verify still passes.
            Assert.Equal("ok", driver.EraseOperation.Put("algo_read"));
            driver.EraseOperation.Run();
            Assert.Equal(0, host.Run(Driver, "verify"));
            // Other commands are refused, and the next Run erases the card, so verify fails
            // afterwards.
            Assert.Equal("unknown command", driver.EraseOperation.Put("algo_program"));
            driver.EraseOperation.Run();
            Assert.Equal(1, host.Run(Driver, "verify"));
        }

        [Theory]
        [InlineData("sd-other-size", "Memory size from device: 0x1D8DC00")]
        [InlineData("sd-other-maker", "Expected: 0x3 - From Chip Check MFG 0x1B")]
        [InlineData("sd-other-name", "Invalid ID from Chip TOSA08G")]
        [InlineData("sd-same-oid", null)]
        public void IdCheckRejectsAnotherSizeMakerOrNameAndAcceptsTheSameFirstTwoNameBytes(string card, string error)
        {
            // The page contents do not matter, because each run stops or passes at the ID check.
            var host = new HostRun(card, new byte[512]);

            // Only the cards expected to fail return exit code 1; sd-same-oid passes the check and
            // reaches CID update.
            Assert.Equal(error == null ? 0 : 1, host.Run(Driver, "program"));
            if (error != null)
                Assert.StartsWith("SD card ID check - CID: FAILED DriverInitializeError (Driver failed to initialize the device)", Lines(host).Last());
            Assert.Contains(error ?? "CID update: ok", host.Output);
        }

        [Fact]
        public void DeviceInfoCarriesTheCidAndCsdOfTheCard()
        {
            var host = new HostRun("sdsa08g", new byte[512]);

            Assert.Equal(0, host.Run(Driver, "program"));
            // The device info line is JSON carrying the card's CID and CSD bytes as hex, from bit
            // 127 down to bit 0.
            Assert.Contains("{\"Version\":2,\"Cid\":\"CID(127-0):03-53-44-53-41-30-38-47-80-1A-2B-3C-4D-01-4C-59\","
                            + "\"Csd\":\"CSD(127-0):40-0E-00-32-5B-59-00-00-3B-37-7F-80-0A-40-00-67\"}", host.Output);
        }

        [Fact]
        public void JobSelectionAndRegionsShapeTheQueue()
        {
            var driver = new SdHcWesternDigital { JobProcessEnum = JobProgVerifyProcess.VerifyOnly };
            driver.Init();

            // Region 0 is the single User region.
            var program = driver.ConstructOperationQueue(ExecutionFlowType.Program, new[] { 0 }).ToArray();
            // The queue holds exactly one entry without an operation, a PostProgram marker.
            Assert.Equal(new[] { DriverOperationType.PostProgram }, program.Where(o => o.Operation == null).Select(o => o.Type));
            // By Init order, the queue holds pre-region operations 0, 1, 3 and 4, so Print CSD at
            // index 2 is left out of the program flow.
            Assert.Equal(new[] { 0, 1, 3, 4 }, program.Where(o => o.Operation != null).Select(o => driver.PreRegionOperations.IndexOf(o.Operation)));

            // An empty region list is rejected with InvalidRegion.
            var error = Assert.Throws<ViperException>(() => driver.ConstructOperationQueue(ExecutionFlowType.Verify, new int[0]));
            Assert.Equal(ErrorCodes.InvalidRegion, error.Code);
            var verify = driver.ConstructOperationQueue(ExecutionFlowType.Verify, null);
            // A null region list is allowed. The queue then holds only pre-region operations 0 to
            // 3, which includes Print CSD and leaves out CID update.
            Assert.Equal(new[] { 0, 1, 2, 3 }, verify.Select(o => driver.PreRegionOperations.IndexOf(o.Operation)));
        }
    }
}
