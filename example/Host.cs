// The host program's part, and no more: creates a driver by class name, applies its settings, hands it
// a simulated card and runs its operations flow by flow.
//   dotnet run --project example -- <driver class> <card file> <image file> <flow>... [Property=Value]...
// Flows: program, verify, read (read overwrites the image file with what was read).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoSdHc;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using Sd;
using SdPhy;
using ViperExceptions;

namespace Example
{
    /// <summary>Pages of the host's data for one slice operation call.</summary>
    public class MultiSlice : IMultiSlice
    {
        public int NumberOfSlices { get; set; }
        public long SliceOffset { get; set; }
        public byte[] Data { get; set; }
    }

    public static class Host
    {
        /// <summary>
        /// Thrown by Execute once it has printed a failure, so Run stops every remaining flow and
        /// returns 1 without printing again.
        /// </summary>
        private class RunFailed : Exception { }

        /// <summary>
        /// Exit code 2 for too few arguments, 1 when an operation fails and 0 after PASS.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: <driver class> <card file> <image file> <flow>... [Property=Value]...");
                return 2;
            }
            return Run(args, new SimulatedSdApi(args[1]), Console.Out);
        }

        /// <summary>Runs the command line's driver, image and flows on the given card.</summary>
        public static int Run(string[] args, SimulatedSdApi card, TextWriter output)
        {
            // Arguments from index 3 on that contain '=' are settings, applied before Init; the
            // rest are flows, so "X c.card i.bin program verify A=1" sets A=1, then runs program
            // and verify.
            IDriverV3 driver = CreateDriver(args[0], args.Skip(3).Where(a => a.Contains('=')));
            // The cast requires the driver class to derive from SdFpgaDesign; the card and DUT 1
            // are set before Init so they are in place when it runs.
            var design = (SdFpgaDesign)driver;
            design.SdApi = card;
            design.DutId = 1;
            driver.Init();
            output.WriteLine("{0} \"{1}\": manufacturer {2}, versioning \"{3}\" \"{4}\", driver ID 0x{5:X}", args[0], driver.Name,
                driver.Manufacturer.Name, driver.AlgoVersioning.AlgoTag, driver.AlgoVersioning.AlgoVersion, driver.DriverId);

            try
            {
                foreach (string flow in args.Skip(3).Where(a => !a.Contains('=')))
                {
                    // Each flow gets its own power cycle; a failure skips PowerDown, since
                    // RunFailed goes straight to the catch.
                    Execute(driver.PowerUp, driver.PowerUp.Run, output);
                    if (flow == "read")
                        Read(driver, args[2], output);
                    else
                        RunFlow(driver, design, flow == "program", Pad(File.ReadAllBytes(args[2]), driver), card, output);
                    Execute(driver.PowerDown, driver.PowerDown.Run, output);
                }
            }
            catch (RunFailed)
            {
                return 1;
            }

            string info = design.CollectDeviceInfo();
            if (info != null)
                output.WriteLine(info);
            output.WriteLine("PASS");
            return 0;
        }

        private static IDriverV3 CreateDriver(string className, IEnumerable<string> settings)
        {
            // Matches by simple name in both assemblies; First throws when no type matches.
            Type type = new[] { typeof(BasicSdDriver).Assembly, typeof(SdHcWesternDigital).Assembly }
                .SelectMany(a => a.GetTypes()).First(t => t.Name == className);
            var driver = (IDriverV3)Activator.CreateInstance(type);
            // A split count of 2 keeps any further '=' in the value, so "A=b=c" sets A to "b=c".
            foreach (string[] setting in settings.Select(s => s.Split('=', 2)))
            {
                PropertyInfo property = type.GetProperty(setting[0]);
                var process = property.GetCustomAttribute<ProcessAttributesAttribute>();
                // A job selection is parsed as the enum its ProcessAttributes attribute names,
                // taking a name such as Parallel or a number; other values use ChangeType with
                // invariant culture, so "1.5" parses alike on every locale.
                Type valueType = process != null ? process.EnumType : property.PropertyType;
                property.SetValue(driver, valueType.IsEnum
                    ? Enum.Parse(valueType, setting[1])
                    : Convert.ChangeType(setting[1], valueType, CultureInfo.InvariantCulture));
            }
            return driver;
        }

        /// <summary>The image in whole pages of the first region, the last page padded with zeros.</summary>
        private static byte[] Pad(byte[] image, IDriverV3 driver)
        {
            // Region 0's page size pads for every region: with 512-byte pages a 1000-byte image
            // becomes (1000 + 511) / 512 * 512 = 1024 bytes, the last 24 zero; an empty image
            // stays empty.
            long pageSize = driver.MemoryRegions[0].SliceSizeBytes;
            var data = new byte[(image.Length + pageSize - 1) / pageSize * pageSize];
            Array.Copy(image, data, image.Length);
            return data;
        }

        private static void RunFlow(IDriverV3 driver, SdFpgaDesign design, bool program, byte[] data,
            SimulatedSdApi card, TextWriter output)
        {
            int[] allRegions = Enumerable.Range(0, driver.MemoryRegions.Count).ToArray();
            Queue<DriverOperation> queue = design.ConstructOperationQueue(
                program ? ExecutionFlowType.Program : ExecutionFlowType.Verify, new[] { 0 });
            // A null queue, which the base SdFpgaDesign returns, means the default order:
            // pre-region runs, a writing pass over all regions when programming, a verify pass,
            // then post-region runs.
            if (queue == null)
            {
                RunAll(driver.PreRegionOperations, output);
                if (program)
                    RunRegions(driver, allRegions, true, data, card, output);
                RunRegions(driver, allRegions, false, data, card, output);
                RunAll(driver.PostRegionOperations, output);
                return;
            }

            foreach (DriverOperation step in queue)
            {
                // Erase and PreProgram steps run as their IRun; any other step is a pass over its
                // regions that writes only for Program.
                if (step.Type == DriverOperationType.Erase || step.Type == DriverOperationType.PreProgram)
                    Execute(step.Operation, step.Operation.Run, output);
                else
                    RunRegions(driver, step.Regions, step.Type == DriverOperationType.Program, data, card, output);
            }
        }

        /// <summary>The regions' consuming operations that modify the device, or those that don't.</summary>
        private static void RunRegions(IDriverV3 driver, int[] regions, bool modifying, byte[] data,
            SimulatedSdApi card, TextWriter output)
        {
            // modifying picks the pass: true runs only the region's consuming operations that
            // change the device, false only those that don't; other operation kinds are skipped.
            foreach (IMemoryRegion region in regions.Select(r => driver.MemoryRegions[r]))
            {
                foreach (IConsumeDataV3 operation in region.Operations.OfType<IConsumeDataV3>()
                             .Where(o => o.ModifiesDevice == modifying))
                {
                    Execute(operation, () => RunRange(operation, region, data, slice =>
                    {
                        // The pages go into the card's host buffer before BeginWrite, since
                        // SimulatedSdApi takes the pages it writes or compares from HostBuffer.
                        card.HostBuffer = slice.Data;
                        operation.BeginWrite(slice);
                        operation.EndWrite(slice);
                    }), output);
                }
            }
        }

        private static void Read(IDriverV3 driver, string imagePath, TextWriter output)
        {
            RunAll(driver.PreRegionOperations, output);
            // Only the file's length is used: a zero buffer of that size, padded to whole pages,
            // sets how many pages each region reads.
            byte[] data = Pad(new byte[new FileInfo(imagePath).Length], driver);
            foreach (IMemoryRegion region in driver.MemoryRegions)
            {
                foreach (IProduceDataV3 operation in region.Operations.OfType<IProduceDataV3>())
                    Execute(operation, () => RunRange(operation, region, data, operation.Read), output);
            }
            File.WriteAllBytes(imagePath, data);
        }

        /// <summary>One range from slice 0 over the data, in multi-slices of up to 8 pages.</summary>
        private static void RunRange(ISliceOperation operation, IMemoryRegion region, byte[] data, Action<MultiSlice> perSlice)
        {
            long pageSize = region.SliceSizeBytes;
            // Pad already made data whole pages. With 20 pages the slices start at 0, 8 and 16 and
            // hold 8, 8 and 4 pages.
            long pages = data.Length / pageSize;
            operation.BeginRange(region, 0);
            for (long first = 0; first < pages; first += 8)
            {
                var slice = new MultiSlice { SliceOffset = first, NumberOfSlices = (int)Math.Min(8, pages - first) };
                slice.Data = new byte[slice.NumberOfSlices * pageSize];
                Array.Copy(data, first * pageSize, slice.Data, 0, slice.Data.Length);
                perSlice(slice);
                // The copy goes back after perSlice, so what a Read fills in lands in data; for
                // writes the same bytes return.
                Array.Copy(slice.Data, 0, data, first * pageSize, slice.Data.Length);
            }
            // EndRange gets one int, the sum of every byte: 1024 bytes of 0xFF give 261120. LINQ's
            // int Sum is checked, so above about 8.4 MB of 0xFF it throws OverflowException.
            operation.EndRange(new[] { data.Sum(b => (int)b) });
        }

        private static void RunAll(IEnumerable<IRun> operations, TextWriter output)
        {
            foreach (IRun operation in operations)
                Execute(operation, operation.Run, output);
        }

        /// <summary>Runs an enabled operation and prints its line; a failure ends the run.</summary>
        private static void Execute(IOperation operation, Action action, TextWriter output)
        {
            if (!operation.Enabled)
                return;
            try
            {
                action();
            }
            catch (Exception e)
            {
                // A ViperException adds its code and that code's Description text to the line;
                // other exceptions print only their message.
                var viper = e as ViperException;
                output.WriteLine(viper == null
                    ? string.Format("{0}: FAILED {1}", operation.Name, e.Message)
                    : string.Format("{0}: FAILED {1} ({2}) {3}", operation.Name, viper.Code, Description(viper.Code), e.Message));
                throw new RunFailed();
            }
            output.WriteLine("{0}: ok", operation.Name);
        }

        private static string Description(Enum code)
        {
            var attribute = code.GetType().GetField(code.ToString()).GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? string.Empty : attribute.Description;
        }
    }
}
