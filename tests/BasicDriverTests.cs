/*
 * Runs the basic SD driver end to end through HostRun on simulated cards, and checks the status
 * lines, exit code and image file left behind. It then checks the driver's command answer and
 * continuity pin list directly. Each HostRun pairs one card with a fresh image file, so tests
 * share no state.
 */
using System.IO;
using System.Linq;
using Sd;
using Xunit;

namespace Tests
{
    public class BasicDriverTests
    {
        [Fact]
        public void EmmcDefaultFlowProgramsReadsBackAndVerifies()
        {
            // Seed 1 gives the same 5000 bytes on every run, and 5000 is not a multiple of 512, so
            // the last page is partial.
            byte[] image = HostRun.Image(5000, 1);
            var host = new HostRun("emmc64g", image);

            // Three flows run in one call, and exit code 0 means every listed operation passed.
            Assert.Equal(0, host.Run("BasicSdDriver", "program", "read", "verify"));

            // Skip(1) drops the first output line. Each flow brackets its operations with Power Up
            // and Power Down, and the program flow verifies after programming.
            Assert.Equal(new[] { "Power Up: ok", "Emmc Initialize: ok", "Program: ok", "Verify: ok", "Power Down: ok",
                                 "Power Up: ok", "Emmc Initialize: ok", "Read: ok", "Power Down: ok",
                                 "Power Up: ok", "Emmc Initialize: ok", "Verify: ok", "Power Down: ok", "PASS" },
                host.Output.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l != ""));
            // The read flow writes the image file back in whole pages: 5000 bytes fill ten
            // 512-byte pages, so 120 zero bytes pad the end (5120 − 5000).
            Assert.Equal(image.Concat(new byte[120]), File.ReadAllBytes(host.ImagePath));
        }

        [Fact]
        public void SdCardStartsWithSdInitWhenNotEmmc()
        {
            var host = new HostRun("sdsa08g", HostRun.Image(512, 2));

            // IsEmmc=false is passed as a setting after the flow name.
            Assert.Equal(0, host.Run("BasicSdDriver", "program", "IsEmmc=false"));
            Assert.Contains("Initialize - Signaling Voltage Switch: ok", host.Output);
            // No eMMC step appears anywhere in the output once the card is set up as SD.
            Assert.DoesNotContain("Emmc", host.Output);
        }

        [Fact]
        public void PutAnswersUnknownCommandAndContinuityNamesTheFilteredPins()
        {
            var driver = new BasicSdDriver { PinResourceFilter = new[] { "CLK", "CMD", "DATA0" } };

            Assert.Equal("unknown command", driver.Put("algo_read"));
            // The continuity list holds ten entries: the three filtered names in order, then
            // nulls.
            Assert.Equal(new[] { "CLK", "CMD", "DATA0", null, null, null, null, null, null, null },
                driver.ContinuityPins.Select(p => p?.PinName));
        }
    }
}
