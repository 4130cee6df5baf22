using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DataIO.Viper.DriverBase.Driver;
using Sd;

namespace AlgoSdCardBasic
{
    /// <summary>
    /// Base of the SD card drivers: the user region and the parameters its operations share, and
    /// the driver ID and lists built from the driver's settings.
    /// </summary>
    [Serializable]
    public abstract class SdHc : BasicSdDriver
    {
        [XmlIgnore]
        public MemoryRegionV3 User { get; set; }

        [XmlIgnore]
        public SdParameters Parameters { get; set; }

        public uint AlgoTypeVersion { get; set; }

        public uint AlgoFlavor { get; set; }

        /// <summary>
        /// Device ID in bits 63..32, version in 31..16, algorithm type version in 15..8 and
        /// flavor in 7..0.
        /// </summary>
        protected static ulong CalculateDriverId(uint deviceId, uint version, uint algoTypeVersion, uint algoFlavor)
        {
            return ((ulong)deviceId << 32) | ((ulong)(version & 0xFFFF) << 16) |
                   ((ulong)(algoTypeVersion & 0xFF) << 8) | (algoFlavor & 0xFF);
        }

        protected static List<uint> CreateAdapterListFromAdapterString(string adapters)
        {
            return CreatePartNamesListFromPartNamesString(adapters).Select(uint.Parse).ToList();
        }

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            if (string.IsNullOrEmpty(partNames))
                return new List<string>();
            return partNames.Split(',').Select(n => n.Trim()).ToList();
        }
    }

    /// <summary>
    /// How the program job runs: 0 = serial (program, then verify), 1 = parallel (verify only).
    /// The values meet JobProgVerifyProcess.
    /// </summary>
    public enum JobProcessSd
    {
        Serial,
        Parallel
    }
}
