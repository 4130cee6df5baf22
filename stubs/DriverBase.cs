// Stand-in for the host program's memory regions (DataIO.Viper.DriverBase.Driver).
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    public class MemoryRegion : IMemoryRegion
    {
        public MemoryRegion(string name, long sliceCount, long sliceSizeBytes, long start, byte fill)
        {
            Name = name;
            SliceCount = sliceCount;
            SliceSizeBytes = sliceSizeBytes;
            Operations = new List<IOperation>();
        }

        public string Name { get; private set; }
        public long SliceCount { get; private set; }
        public long SliceSizeBytes { get; private set; }
        public IList<IOperation> Operations { get; private set; }
    }

    public class MemoryRegionV3 : MemoryRegion
    {
        public MemoryRegionV3(string name, long sliceCount, long sliceSizeBytes, long start,
            MemoryRegionCategory category, int alignment)
            : base(name, sliceCount, sliceSizeBytes, start, 0)
        {
        }
    }
}
