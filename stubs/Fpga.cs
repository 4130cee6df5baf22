// Stand-in for the programmer's FPGA design base (DataIO.Viper.Fpga): the SD interface, the socket and
// its pins. The double-speed licence is never granted here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace DataIO.Viper.Fpga
{
    public interface IDutFpga { }

    public interface IPinResource
    {
        string PinName { get; }
    }

    public class PinResource : IPinResource
    {
        public string PinName { get; set; }
    }

    [Serializable]
    public class SdFpgaDesign
    {
        private static readonly string[] SocketPins =
            { "CLK", "CMD", "DATA0", "DATA1", "DATA2", "DATA3", "DATA4", "DATA5", "DATA6", "DATA7", "VCC", "VIO" };

        [XmlIgnore]
        public ISdApi SdApi { get; set; }

        public int DutId { get; set; }

        /// <summary>The licence for the doubled clock; this stand-in grants none.</summary>
        public bool DoubleSpeedLicense { get { return false; } }

        /// <summary>Names of the socket's pins the design uses; null takes them all.</summary>
        public string[] PinResourceFilter { get; set; }

        [XmlIgnore]
        public List<IPinResource> InterposerPinResources
        {
            get
            {
                return SocketPins.Where(p => PinResourceFilter == null || PinResourceFilter.Contains(p))
                                 .Select(p => (IPinResource)new PinResource { PinName = p }).ToList();
            }
        }

        /// <summary>Null: the host runs its default order.</summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            return null;
        }

        public virtual string CollectDeviceInfo()
        {
            return null;
        }
    }
}
