/*
 * Checks what Init builds for both drivers: one User region and its size, the ordered pre-region
 * operations, the region and erase operations, and that all of them share one SdParameters object,
 * found by reflection. It also round-trips the SD card driver's settings through XmlSerializer.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using AlgoSdHc;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using Xunit;

namespace Tests
{
    public class DriverInitTests
    {
        /// <summary>
        /// Reads each operation's first private instance field of type SdParameters and keeps the
        /// distinct non-null values. One result therefore means every operation that holds such a
        /// field holds the same instance; operations without one are left out rather than counted.
        /// </summary>
        private static object[] SharedParameters(IMemoryRegion region, System.Collections.Generic.IEnumerable<IOperation> operations)
        {
            return operations.Concat(region.Operations)
                .Select(o => o.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                              .FirstOrDefault(f => f.FieldType == typeof(SdParameters))?.GetValue(o))
                .Where(p => p != null).Distinct().ToArray();
        }

        [Fact]
        public void SdCardDriverListsItsRegionAndOperationsInInitOrder()
        {
            // Settings arrive as comma-separated strings with spaces after the commas, and Init
            // parses them into the ID and name lists asserted below.
            var driver = new SdHcWesternDigital { AdapterListString = "180101, 180102", PartNamesString = "A-1, B-2" };
            // Init must run before MemoryRegions, the operation lists and the parsed lists are
            // read.
            driver.Init();

            var region = Assert.Single(driver.MemoryRegions);
            // The region has 15522816 slices of 512 bytes each.
            Assert.Equal(("User", 15522816L, 512L), (region.Name, region.SliceCount, region.SliceSizeBytes));
            // The order is the order Init adds them, and the queue tests depend on it through list
            // indices.
            Assert.Equal(new[] { "Initialize - Signaling Voltage Switch", "Initialize - Bus Speed Change", "Print CSD", "SD card ID check - CID", "CID update" },
                driver.PreRegionOperations.Select(o => o.Name));
            Assert.Equal(new[] { "Program", "Read", "Verify" }, region.Operations.Select(o => o.Name));
            Assert.Equal(new[] { "Device Chip Erase" }, new[] { driver.EraseOperation.Name });
            // The erase operation is checked too, and the single shared instance must be the
            // driver's own Parameters object.
            Assert.Same(driver.Parameters, Assert.Single(SharedParameters(region, driver.PreRegionOperations.Append(driver.EraseOperation))));
            // "180101, 180102" becomes two uint values; the space after the comma does not break
            // parsing.
            Assert.Equal(new uint[] { 180101, 180102 }, driver.AdapterIds);
            Assert.Equal(new[] { "A-1", "B-2" }, driver.PartNames);
        }

        [Fact]
        public void SdCardDriverSettingsSaveAndLoadAsXml()
        {
            var serializer = new XmlSerializer(typeof(SdHcWesternDigital));
            var text = new StringWriter();
            // Only two settings are changed from their defaults before serializing.
            serializer.Serialize(text, new SdHcWesternDigital { NumUserPages = 1024, JobBceProcessEnum = JobBceProcess.Erase });

            var driver = (SdHcWesternDigital)serializer.Deserialize(new StringReader(text.ToString()));
            // Both changed settings survive the XML round trip, and Manufacturer comes back with
            // its default name.
            Assert.Equal((1024L, (System.Enum)JobBceProcess.Erase, "SanDisk"), (driver.NumUserPages, driver.JobBceProcessEnum, driver.Manufacturer.Name));
        }

        [Fact]
        public void BasicDriverListsItsRegionAndOperationsInInitOrder()
        {
            var driver = new BasicSdDriver();
            driver.Init();

            var region = Assert.Single(driver.MemoryRegions);
            // The basic driver's User region is far larger: 119537664 slices of 512 bytes.
            Assert.Equal(("User", 119537664L, 512L), (region.Name, region.SliceCount, region.SliceSizeBytes));
            Assert.Equal(new[] { "Emmc Initialize" }, driver.PreRegionOperations.Select(o => o.Name));
            Assert.Equal(new[] { "Program", "Read", "Verify" }, region.Operations.Select(o => o.Name));
            // No Parameters property is compared here; one distinct instance across the init and
            // region operations is enough.
            Assert.Single(SharedParameters(region, driver.PreRegionOperations));
        }
    }
}
