using System;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoFoundation;
using Sd;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using Newtonsoft.Json;
using SdPhy;


namespace AlgoSdHc
{
    /// <summary>
    /// Blank check as a sliced, repeated-data operation. The framework compares each slice against
    /// RepeatData. This class opens and closes the card read stream around each range and the
    /// verify session around each write.
    /// </summary>
    [Serializable]
    public class SdHcBlankCheckOperation : IRepeatDataV3, ISliceOperationV3, ISliceOperation, IOperation, IRepeatData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set between BeginRange and EndRange. A failure in BeginWrite or EndWrite clears it, so
        /// the next BeginRange is not rejected.
        /// </summary>
        private bool initialized = false;
        
        private bool enabled = true;
        private SdParameters _parameters;
        private SdPhy.ISdApi _api;
        private byte[] buffer;

        public SdHcBlankCheckOperation(ISdApi api, SdParameters parameters)
        {
            this._parameters = parameters;
            this._api = api;
            enabled = true;
            // A new byte array is already all zeros. That zero-filled 512-byte buffer is the blank
            // pattern every slice is compared against.
            buffer = new byte[512];
            int i = 0;
            foreach (byte dat in buffer)
            {
                buffer[i] = 0;
                i++;
            }

            initialized = false;
            return;
        }


        /// <summary>
        /// returns false if enabled
        /// </summary>
        public bool Optional
        {
            // True, so the user can turn the blank check off.
            get { return true; }
        }
        /// <summary>
        /// Is this utility enabled? that is is the "optional" flag checked
        /// </summary>
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }
        /// <summary>
        /// Name of the type of this operation
        /// </summary>
        public string Name
        {
            get { return "BlankCheck"; }
        }
        /// <summary>
        /// Recommend to user that results should not be used.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// BlankCheck size is the size of each data chunk that the run passes to Get and Put
        /// </summary>
        public long SliceSize
        {
            // Slice size follows the card page size, so each Get/Put chunk is one page.
            get { return this._parameters.PageSize; }
        }


        /// <summary>
        /// Length of the repeated BlankCheck pattern
        /// </summary>
        public long RepeatLength
        {
            set { }
            // The fixed length differs from the 512-byte buffer, and both setters discard their
            // input, so callers cannot change the pattern.
            get { return 4096; }
        }

        /// <summary>
        /// The blank pattern; cannot be changed
        /// </summary>
        public byte[] RepeatData
        {
            get { return buffer; }
            set { }
        }


        /// <summary>
        /// this marks the end of a densel range that the SliceOperations can use as start of range
        /// </summary>
        public void EndRange()
        {
        }


        public void BeginWrite(IMultiSlice slice)
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check - BeginWrite  ****  ", _parameters.DutId);

            // One verify session covers every slice in the multi-slice, starting at its offset.
            // Page size and slice size are passed separately even though both equal PageSize here.
            SdApiResponse res = _api.BeginVerifyData(slice.NumberOfSlices, _parameters.PageSize, this.SliceSize, slice.SliceOffset);

            if (res.Fail)
            {
                // Replace cmd name in returned error msg
                res.ResponseString = res.ResponseString.Replace("verify", "BlankCheck");
                // Both capitalizations are replaced so the user sees the operation's own name in
                // the message.
                res.ResponseString = res.ResponseString.Replace("Verify", "BlankCheck");
                // The range state is reset before throwing, so a retry can call BeginRange again.
                initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.ApiFail, String.Format("Page: {0} - {1}", slice.SliceOffset, res.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check - EndWrite  ****  ", _parameters.DutId);

            // Waits up to the busy timeout for the stream to finish. Any failure is reported
            // against the first page of the slice.
            SdApiResponse res = _api.EndVerifyData(this._parameters.BusyTimeoutMs, 0);

            if (res.Fail)
            {
                // Replace cmd name in returned error msg
                res.ResponseString = res.ResponseString.Replace("verify", "BlankCheck");
                res.ResponseString = res.ResponseString.Replace("Verify", "BlankCheck");
                initialized = false;
                throw new ViperException(AlgoFoundation.ErrorCodes.ApiFail, String.Format("Page: {0} - {1}", slice.SliceOffset, res.ResponseString));
            }
        }

        /// <summary>
        /// BlankCheck first chunk of a range of data to be written (or compared), seek to data
        /// </summary>
        /// <param name="region"></param>
        /// <param name="startSliceIndex"></param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check - BeginRange  ****  ",_parameters.DutId);

            // BeginRange twice without an EndRange is rejected, because the card read stream is
            // already open.
            if (initialized)
            {
                throw new ViperException(ErrorCodes.SeekFailure, " VERIFY: BeginRange has already been called ");
            }
            initialized = true;

            // Standard-capacity cards take a byte address, so slice 3 of 512 bytes gives 1536.
            // SdHc cards take the block index, so slice 3 gives 3.
            uint address = (uint)(startSliceIndex * region.SliceSizeBytes);
            if (_parameters.SdHc)
                address = (uint)(startSliceIndex);


            // In simulation no command reaches the card. The range is only marked open.
            if (!_parameters.Simulate)
            {
                // Read multiple blocks starting at location OFFSET: first part of BlankCheck stream
                SdPhy.SdResponse r = _api.SendCommand(Sd.SdCommand.ReadMultiBlock, address, SdPhy.SdResponseType.R1, false);
                Console.WriteLine(@"   DUT{0} - CMD25 Stat (31-0): {1:X} {2:X} {3:X} {4:X} @ startSliceIndex:{5:X}, offset:{6:X}", _parameters.DutId, r.ResponseData[3], r.ResponseData[2], r.ResponseData[1], r.ResponseData[0], startSliceIndex, address);
                // The out-of-range flag is tested only in the top response byte. The error reports
                // the computed address, not the slice index.
                if ((r.ResponseData[3] & (byte)SdCmd25Response.AddressOutOfRange) == (byte)SdCmd25Response.AddressOutOfRange)
                {
                    throw new ViperException(ErrorCodes.ApiFail, String.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
                }
            }
        }

        /// <summary>
        /// Called at the end of a range: stops the transmission and reads the card status
        /// </summary>
        /// <param name="rangeCrc"></param>
        public void EndRange(int[] rangeCrc)
        {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check  **** - EndRange ",_parameters.DutId);

            // We are done with this block
            initialized = false;

            // The checksum is optional. Only its first element is logged, and a null or empty
            // array skips the log.
            if (rangeCrc != null && rangeCrc.Length > 0)
                Logger.Info(@"   DUT{0} - BlankCheck Range CS: 0x{1:X8} ",_parameters.DutId, rangeCrc[0]);

            // Stop transmission
            _api.SendCommand(Sd.SdCommand.StopTrans, _parameters.Rca, SdPhy.SdResponseType.R1b, false);
            // Get eMMC card status register for confirmation that everyting is okay
            _parameters.GetStatus(_api);
        }


        /// <summary>
        /// Default validation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Always false. No configuration check is done before the run.
            return false;
        }

        /// <summary>
        /// Default API.Test for algorithms with retry support.
        /// 
        /// returns false and therefore no retries
        /// </summary>
        /// <param name="errors">errors.Count is 0 (not actually used).</param>
        /// <returns>false, cannot retry.</returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        /// <summary>
        /// each post-processing algorithm within a given chain will have a unique msg tag to identify which one the user desires
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }
        /// <summary>
        /// cmd is the "Put" destination msg - this is a "Set" call on an algorithm function
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }
    }
}
