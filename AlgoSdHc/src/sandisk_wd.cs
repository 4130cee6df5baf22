/*
 * Builds the run steps for one SD card driver: a full-card erase, two ID checks against the card's
 * CID and CSD registers, and a driver class that wires these into lists and turns them into an
 * execution queue. Init creates one SdParameters object and hands it, together with SdApi, to
 * every operation, so they all read and write the same card data. ConstructOperationQueue then
 * picks entries from PreRegionOperations by fixed index, so it depends on the order Init adds
 * them. The erase step can be suppressed at run time by a Put command sent before Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlgoSdCardBasic;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverBase.Driver;
using SdPhy;
using ViperExceptions;

using AlgoFoundation;

using Newtonsoft.Json;

using Sd;

namespace AlgoSdHc
{
    /// <summary>
    /// Erases the whole user area in one CMD32/CMD33/CMD38 sequence, then waits for the card to
    /// leave the busy state. A preceding Put call can switch the erase off.
    /// </summary>
    [Serializable]
    class SdHcEraseOperationFull : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SdPhy.ISdApi _api;
        private SdParameters _parms;

        /// <summary>
        /// Set only by Put and read only by Run. It starts false, so Run erases if Put is never
        /// called, and the value stays until the next Put.
        /// </summary>
        private bool _skipEraseWhenReadJob;

        public SdHcEraseOperationFull(SdPhy.ISdApi api, SdParameters parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;

        }

        /// <summary>
        /// Validate and Test both report false and add nothing to the errors collection.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData and Get are inert and return null. Put is the only hook with behaviour
        /// in this class.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Only "algo_read" and "algo_lfm" are recognised; they answer "ok" and turn the erase off.
        /// Any other string, including null, answers "unknown command" and turns the erase back on.
        /// </summary>
        public string Put(string cmd)
        {
            string result = "unknown command";  // we will replace this result in the conditional statements below with the real return.

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                result = "ok";
                _skipEraseWhenReadJob = true;
            }
            else
                _skipEraseWhenReadJob = false;
            return result;
        }

        public bool Optional { get { return true; } }

        public bool Enabled { get; set; }

        public string Name { get { return "Device Chip Erase"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        /// <summary>
        /// When the erase is suppressed, Run does nothing and sends no command to the card.
        /// </summary>
        public void Run()
        {
            if (!_skipEraseWhenReadJob)
            {
                // Start is block 0 and end is NumUserPages - 1. For example, 15522816 pages gives
                // an end block of 15522815, so the range covers every user page.
                _parms.WriteCmd32StartEraseBlk(_api, 0);
                _parms.WriteCmd33EndEraseBlk(_api, Convert.ToUInt32(_parms.NumUserPages - 1));
                _parms.WriteCmd38Erase(_api, Convert.ToUInt32(_parms.NumUserPages) - 1);

                //////////////////////////////////////////////////////////////////////////////
                //
                // Wait for the Sandisk Card to not be busy any more
                //
                //////////////////////////////////////////////////////////////////////////////
                if (_api.WaitForCardNotBusy(_parms.EraseTimeoutMs))
                { 
                    // WaitForCardNotBusy answers true when EraseTimeoutMs passed with the card
                    // still busy.
                    throw new ViperException(ErrorCodes.SdTimeout, string.Format("DUT{0}: Trim Erase Time out error.", _parms.DutId));
                }
            }
        }
    }

    /// <summary>
    /// Checks that the capacity reported in the CSD and the identity in the CID match the values
    /// configured for this device. Any mismatch throws DriverInitializeError.
    /// </summary>
    [Serializable]
    class SdHcIdCheckOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SdParameters _parms;
        private SdPhy.ISdApi _api;

        public SdHcIdCheckOperation(SdPhy.ISdApi api, SdParameters parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public bool Optional { get { return true; } }

        public bool Enabled { get; set; }

        public string Name { get { return "SD card ID check"; } }
        public bool ModifiesDevice { get { return false; } }

        public void Run()
        {
            // In simulation no checks run and nothing is printed, because the Cid and Csd arrays
            // may hold no card data.
            if (_parms.Simulate == false)
            {
                Console.WriteLine("DUT{0}   I D   C H E C K  ", _parms.DutId);

                VerifySectorCount();
                VerifyChipId();
            }
        }

        public bool RunSerial { get { return false; } }  // parallel thread OK

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Builds a 22-bit field from the low 6 bits of Csd[8] (bits 21-16), Csd[7] (bits 15-8) and
        /// Csd[6] (bits 7-0), then multiplies it by 1024. For example, Csd[8]=0x00, Csd[7]=0x3B and
        /// Csd[6]=0x37 give 0x3B37 = 15159, and 15159 * 1024 = 15522816.
        /// </summary>
        private void VerifySectorCount()
        {

            UInt64 sizeFromChip = (((UInt64)(_parms.Csd[8] & 0x3f) << 16) + ((UInt64)_parms.Csd[7] << 8) + (UInt64)_parms.Csd[6]) * 1024;

            if (sizeFromChip != (UInt64)_parms.NumUserPages)
            {
                throw new ViperException(ErrorCodes.DriverInitializeError, String.Format("Memory size from device: 0x{0:X} in pages - does not match expected amount of pages: 0x{1:X} ", sizeFromChip, _parms.NumUserPages));

            }

        }

        /// <summary>
        /// ChipId is read as 8-byte entries, each a manufacturer byte followed by seven name bytes.
        /// The manufacturer byte is compared against entry 0 only. The name must then match at
        /// least one entry.
        /// </summary>
        private void VerifyChipId()
        {
            int numids = 1;
            // A length that is 8 or less, or not a multiple of 8, counts as a single entry. For
            // example, 16 bytes gives two entries and 12 bytes gives one. ChipId needs at least 8
            // bytes, or the copy into chipName throws.
            if ((_parms.ChipId.Length > 8) && ((_parms.ChipId.Length % 8) == 0))
                numids = _parms.ChipId.Length / 8;

            // Cid[15] holds the manufacturer byte, because the register is stored with its highest
            // byte at index 15.
            if (_parms.Cid[15] != _parms.ChipId[0])
                throw new ViperException(ErrorCodes.DriverInitializeError, String.Format("DUT{0} Expected: 0x{1:X} - From Chip Check MFG 0x{2:X}.", _parms.DutId, _parms.ChipId[0], _parms.Cid[15]));

            byte[] cidName = new byte[7];
            byte[] chipName = new byte[7];
            
            // Cid[8..14] is stored low byte first. Reversing it puts the name in the same order as
            // ChipId[1..7], so the two can be compared byte for byte.
            Array.Copy(_parms.Cid, 8, cidName, 0, 7);
            Array.Reverse(cidName);
            bool found = false;
            for (int i = 0; i < numids; i++)
            {
                // Entry i's name starts at 1 + 8i. For example, entry 1 is read from
                // ChipId[9..15].
                Array.Copy(_parms.ChipId, (1 + (i * 8)), chipName, 0, 7);
                if (chipName.SequenceEqual(cidName))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
                throw new ViperException(ErrorCodes.DriverInitializeError, String.Format("DUT{0} Invalid ID from Chip {1}.", _parms.DutId, Encoding.UTF8.GetString(cidName, 0, cidName.Length)));
        }
    }
    /// <summary>
    /// The same capacity and manufacturer checks as SdHcIdCheckOperation. If the 7-byte name does
    /// not match, it falls back to comparing only the first two name bytes, and it prints what it
    /// compares.
    /// </summary>
    [Serializable]
    class SdHcIdCheckCid : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SdParameters _parms;
        private SdPhy.ISdApi _api;

        public SdHcIdCheckCid(SdPhy.ISdApi api, SdParameters parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public bool Optional { get { return true; } }

        public bool Enabled { get; set; }

        public string Name { get { return "SD card ID check - CID"; } }
        public bool ModifiesDevice { get { return false; } }

        /// <summary>
        /// Unlike SdHcIdCheckOperation, this class has no Simulate guard, so the checks run on
        /// whatever is in Cid and Csd.
        /// </summary>
        public void Run()
        {
            Console.WriteLine("DUT{0}   I D   C H E C K  ", _parms.DutId);

            VerifySectorCount();
            VerifyChipId();
        }

        public bool RunSerial { get { return false; } }  // parallel thread OK

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        private void VerifySectorCount()
        {

            // This is the same capacity formula as in SdHcIdCheckOperation. For example, 0x3B37 *
            // 1024 = 15522816 pages.
            UInt64 sizeFromChip = (((UInt64)(_parms.Csd[8] & 0x3f) << 16) + ((UInt64)_parms.Csd[7] << 8) + (UInt64)_parms.Csd[6]) * 1024;

            if (sizeFromChip != (UInt64)_parms.NumUserPages)
            {
                throw new ViperException(ErrorCodes.DriverInitializeError, String.Format("Memory size from device: 0x{0:X} in pages - does not match expected amount of pages: 0x{1:X} ", sizeFromChip, _parms.NumUserPages));

            }

        }

        private void VerifyChipId()
        {
            int numids = 1;
            if ((_parms.ChipId.Length > 8) && ((_parms.ChipId.Length % 8) == 0))
                numids = _parms.ChipId.Length / 8;

            if (_parms.Cid[15] != _parms.ChipId[0])
                throw new ViperException(ErrorCodes.DriverInitializeError, String.Format("DUT{0} Expected: 0x{1:X} - From Chip Check MFG 0x{2:X}.", _parms.DutId, _parms.ChipId[0], _parms.Cid[15]));

            byte[] cidName = new byte[7];
            byte[] chipName = new byte[7];

            Array.Copy(_parms.Cid, 8, cidName, 0, 7);
            Array.Reverse(cidName);
            bool found = false;
            for (int i = 0; i < numids; i++)
            {
                Array.Copy(_parms.ChipId, (1 + (i * 8)), chipName, 0, 7);

                if (chipName.SequenceEqual(cidName))
                {
                    found = true;
                    break;
                }
            }
            // Fallback path: Cid[14] and Cid[13] are the first two name bytes in ChipId order.
            // Each is paired with ChipId[1+8i] and ChipId[2+8i] of every entry.
            if (!found)
            {
                byte[] cidNameSpecial = new byte[2];
                byte[] chipNameSpecial = new byte[2];

                // The device's two bytes are printed once. An expected pair is printed for each
                // entry tried, until a match is found.
                cidNameSpecial[0] = _parms.Cid[14];
                cidNameSpecial[1] = _parms.Cid[13];
                Console.WriteLine("   ***  DUT{0}: ID from device: {1}.", _parms.DutId, Encoding.UTF8.GetString(cidNameSpecial, 0, cidNameSpecial.Length));
                for (int i = 0; i < numids; i++)
                {
                    chipNameSpecial[0] = _parms.ChipId[1 + (i * 8)];
                    chipNameSpecial[1] = _parms.ChipId[2 + (i * 8)];

                    Console.WriteLine("   ***  DUT{0}: Expected ID: {1}.", _parms.DutId, Encoding.UTF8.GetString(chipNameSpecial, 0, chipNameSpecial.Length));
                    if (chipNameSpecial.SequenceEqual(cidNameSpecial))
                    {
                        found = true;
                        break;
                    }
                }
            }
            // If both comparisons fail, the exception reports the full reversed 7-byte name, not
            // the two-byte pair.
            if (!found)
                throw new ViperException(ErrorCodes.DriverInitializeError, String.Format("DUT{0} Invalid ID from Chip {1}.", _parms.DutId, Encoding.UTF8.GetString(cidName, 0, cidName.Length)));
        }
    }

    /// <summary>
    /// Driver definition for one SD card part. The constructor fixes the device settings, Init
    /// builds the operation lists and the shared Parameters, and ConstructOperationQueue orders
    /// those operations for the Program and Verify flows.
    /// </summary>
    [Serializable]
    public class SdHcWesternDigital : SdHc
    {
        /// <summary>
        /// Init and ConstructOperationQueue must see the same value. Init adds the CID update at
        /// index 4 only when it is set, and the queue reads index 4 only when it is set.
        /// </summary>
        public Boolean EnableCidUpdate { get; set; }

        /// <summary>
        /// Only sets property values and creates no operations. Init must run before
        /// ConstructOperationQueue, because the queue indexes into lists that Init creates.
        /// </summary>
        public SdHcWesternDigital()
        {
            Name = "San Disk / Western Digital SD CARD support";
            Keywords = "SD 2.0";
            DeviceId = 0x443E;
            MemorySize = "8GByte";
            Manufacturer = ManufacturerList.SanDisk;
            DeviceMenuName = "SDSDQAF3-008G";
            DevicePackage = "SDCARD8";
            AdapterListString = "180101";
            NumUserPages = 15522816;
            ChipId = new Byte[] {0x03, 0x53, 0x44, 0x53, 0x41, 0x30, 0x38, 0x47 };
            IoVoltage = SdVoltage.V3_3;
            // DriverId is derived from DeviceId, so it has to be computed after DeviceId is
            // assigned here.
            DriverId     = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            PartNamesString = "SDSDQAF3-008G";              // , Can be a comma delimt list will be converted to Part Name List
            // On by default, so Init adds the CID update at index 4 unless this is cleared first.
            EnableCidUpdate = true; 
            FootNotes = "Enable Erase for re-programming to get best device performance";

            DataWidth = 4;
            DataMode = SdDataMode.SdSw;
            ClockSpeed = SdClock.SdV11;

            PinResourceFilter = new string[] { "CLK", "CMD", "DATA0", "DATA1", "DATA2", "DATA3" };
            // With None, the Program flow queues no erase until JobBceProcessEnum is set to Erase.
            JobBceProcessEnum = JobBceProcess.None;
            AlgoVersioning = new AlgoVersioning("eMMC_TB_V04", "1.8.3.9");
            AlgoPerformance = new AlgoPerformance();        // No predefined performance parameters
        }

        /// <summary>
        /// The order of the PreRegionOperations adds is relied on by index in
        /// ConstructOperationQueue: 0 is init, 1 is the bus start-up, 2 is print CSD, 3 is the ID
        /// check, and 4 is the CID update when enabled. Reordering or inserting here changes which
        /// step each queue entry runs.
        /// </summary>
        public override void Init()
        {
            // Every Init call replaces all four lists and the region list, so operations from an
            // earlier Init are dropped, not duplicated.
            PreRegionOperations = new List<IRun>();
            PreRegionOperationsSet2 = new List<IRun>();               // Defines operations to run right before serial job
            PostRegionOperations = new List<IRun>();
            PostRegionOperationsSet2 = new List<IRun>();

            MemoryRegions = new List<IMemoryRegion>();
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The license flag only selects which log line is written. Nothing else in Init
            // depends on it.
            if (DoubleSpeedLicense)
                BasicSdDriver.Logger.Info("TurboBoost license available");
            else
                BasicSdDriver.Logger.Info("No TurboBoost license available.");

            // The single user region covers NumUserPages pages of 512 bytes each, starting at
            // address 0.
            User = new MemoryRegionV3("User", NumUserPages, 512, 0x0, MemoryRegionCategory.Unknown, 4096);
            MemoryRegions.Add(User);

            // This one object is passed to every operation Init creates. Cid and Csd written into
            // it by one step are what the ID check, CollectDeviceInfo and the erase later read.
            Parameters = new SdParameters()
            {
                SdHc = SdHc,
                DataWidth = (SdDataWidth)DataWidth,
                DataMode = DataMode,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                Simulate = SimulateDevice,
                IoVoltage = IoVoltage,
                DutId = DutId,
                ChipId = ChipId,
                NumUserPages = NumUserPages
            };

            // The ID check is added fourth, after init, bus start-up and print CSD. The queue runs
            // it after the first two of these, so that Cid and Csd are already filled when it
            // reads them.
            PreRegionOperations.Add(new SdInitOperation(SdApi, Parameters, false));
            PreRegionOperations.Add(new SdBusSpeedChange(SdApi, Parameters));
            PreRegionOperations.Add(new AlgoSdPrintCsd(SdApi, Parameters));
            
            PreRegionOperations.Add(new SdHcIdCheckCid(SdApi, Parameters));
            if (EnableCidUpdate)
                PreRegionOperations.Add(new SdHcCidUpdate(SdApi, Parameters));

            // The erase step is kept outside PreRegionOperations. ConstructOperationQueue adds it
            // on its own, and only in the Program flow.
            EraseOperation = new SdHcEraseOperationFull(SdApi, Parameters);

            // Define SdReset operation
            PowerUp = new SdPowerUpOperation(SdApi);
            // PowerDown gets the shared Parameters, but PowerUp only gets SdApi.
            PowerDown = new SdPowerDownOperation(SdApi, Parameters);

            // Programming specific operations
            User.Operations.Add(new SdWriteOperation(SdApi, Parameters));

            // Read - typically done at both steps, but just once
            User.Operations.Add(new SdReadOperation(SdApi, Parameters));

            // Verify specific operations
            User.Operations.Add(new SdVerifyOperation(SdApi, Parameters));
         }


        /// <summary>
        /// CID and CSD bytes are written from index 15 down, highest byte first (bits 127-0). Both
        /// need Parameters.Cid and Csd filled by a prior init.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // Each register is printed from byte 15 down to byte 0 as two hex digits, with a dash
            // between bytes. That gives "CID(127-0):" followed by 16 pairs and 15 dashes.
            string cidString = "CID(127-0):";
            for (Int32 i = 0; i < 16; i++)
                cidString += (i != 15) ? string.Format("{0:X2}-", Parameters.Cid[15 - i]) : string.Format("{0:X2}", Parameters.Cid[15 - i]);

            string csdString = "CSD(127-0):";
            for (Int32 i = 0; i < 16; i++)
                csdString += (i != 15) ? string.Format("{0:X2}-", Parameters.Csd[15 - i]) : string.Format("{0:X2}", Parameters.Csd[15 - i]);

            // Returns JSON holding Version 2 and the two strings.
            return (JsonConvert.SerializeObject(new { Version = 2, Cid = cidString, Csd = csdString }));
        }

        /// <summary>
        /// This method is to be implemented by the driver.
        /// If the driver performs regions using a different order than their list in thedriver or in another user defined manner, the driver design handles this.
        /// <see cref="DataIO.Viper.DriverInterface.Driver.DriverOperationType"/>
        /// </summary>
        /// <param name="type">Type of execution flow, Program or Verify</param>
        /// <param name="enabledRegions">Array of regions to be executed</param>
        /// <returns></returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, Int32[] enabledRegions)
        {
            // The Program flow queues init, bus start-up, the ID check, the CID update if enabled,
            // and the erase if selected, then adds region steps based on the job mode. The Verify
            // flow queues init, bus start-up, print CSD and the ID check, then a Verify over the
            // given regions. Any other flow type returns an empty queue.
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            // Both job enums are compared as ints against the JobProcessSd and JobBceProcess
            // values.
            int job = Convert.ToInt32(JobProcessEnum);
            int jobBce = Convert.ToInt32(JobBceProcessEnum);

            Console.WriteLine(" ***  ConstructOperationQueue - {0}  *** ", type);
            // The program flow skips the CSD print at index 2.
            if (type == ExecutionFlowType.Program)
            {
                Console.WriteLine("  *** Programming/Verify: WDC Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                queue.Enqueue(new DriverOperation(DriverOperationType.PreProgram, PreRegionOperations[0]));    // SD-HC Power Up!!
                queue.Enqueue(new DriverOperation(DriverOperationType.PreProgram, PreRegionOperations[1]));    // Bus start-up

                Console.WriteLine("  *** Programming/Verify: WDC Operation to the Queue: {0} ", PreRegionOperations[3].Name);
                queue.Enqueue(new DriverOperation(DriverOperationType.PreProgram, PreRegionOperations[3]));    // ID Check

                if (EnableCidUpdate)
                {
                    Console.WriteLine("  *** Programming/Verify: WDC Operation to the Queue: {0} ", PreRegionOperations[4].Name);
                    queue.Enqueue(new DriverOperation(DriverOperationType.PreProgram, PreRegionOperations[4]));    // CID Update
                }

                // The erase is queued only when the BCE process is Erase, and always after the ID
                // check and the CID update.
                if (jobBce == (Convert.ToInt32(JobBceProcess.Erase)))     // 1
                {
                    Console.WriteLine("  WDC ERASE Operation to the Queue: {0} ", EraseOperation.Name);
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));   // Erase
                }

                // Serial queues both Program and PostProgram for region 0. Parallel queues only
                // PostProgram. Any other job value adds no region step. A null enabledRegions
                // counts as "all regions".
                if (job == (Convert.ToInt32(JobProcessSd.Serial)))
                {                                      // 0 = serial.
                    if ((enabledRegions == null) || (enabledRegions.Contains(0)))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new Int32[] { 0 }));
                        queue.Enqueue(new DriverOperation(DriverOperationType.PostProgram, null, new Int32[] { 0 }));
                    }
                }
                else if (job == (Convert.ToInt32(JobProcessSd.Parallel)))
                {
                    if ((enabledRegions == null) || (enabledRegions.Contains(0)))
                        queue.Enqueue(new DriverOperation(DriverOperationType.PostProgram, null, new Int32[] { 0 }));
                }
            }

            // The Verify flow never queues the CID update or the erase, even when they are
            // enabled.
            if (type == ExecutionFlowType.Verify)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.PreProgram, PreRegionOperations[0]));    // SD-HC Power Up!!
                queue.Enqueue(new DriverOperation(DriverOperationType.PreProgram, PreRegionOperations[1]));    // Bus start-up
                queue.Enqueue(new DriverOperation(DriverOperationType.PreProgram, PreRegionOperations[2]));    // Print the CSD
                queue.Enqueue(new DriverOperation(DriverOperationType.PreProgram, PreRegionOperations[3]));    // ID Check

                // A null enabledRegions adds no Verify step at all. An empty array throws
                // InvalidRegion. A non-empty array is passed through unchanged.
                if (enabledRegions != null)
                {
                    if (enabledRegions.Length > 0)
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                    }
                    else
                        throw new ViperException(ErrorCodes.InvalidRegion, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            // The caller gets the queue in the order the steps must run.
            return queue;
        }
    }
}
