using System;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using SdPhy;
using ViperExceptions;
using AlgoFoundation;

namespace Sd
{
    /// <summary>
    /// Verify
    /// </summary>
    [Serializable]
    public class SdVerifyOperation : IConsumeDataV3, ISliceOperationV3
    {
        private bool _enabled;
        private readonly SdParameters _parameters;
        private readonly ISdApi _api;

        /// <summary>
        /// default constructor.
        /// </summary>
        public SdVerifyOperation(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
            _enabled = true;
        }

        #region IConsumeDataV3 Members
        /// <summary> Operation title </summary>
        public string Name
        {
            get { return "Verify"; }
        }

        /// <summary> Recommend this operation as the 1st operation of a playlist </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary> 
        /// Size of each data slice in bytes
        /// </summary>
        public long SliceSize
        {
            get { return _parameters.PageSize; }
        }

        /// <summary> 
        /// Called after the data is done being written to the driver. 
        /// Devices may choose to perform an operation after all data in the specified range has been passed to the driver. 
        /// This can be used to perform resets or other similar activity per each range.
        /// </summary>
        public void EndRange()
        {
        }
        #endregion

        #region ISliceOperationV3 Members

        public void BeginWrite(IMultiSlice slice)
        {
            // Failure reports the first page of the slice batch.
            var response = _api.BeginVerifyData(slice.NumberOfSlices, _parameters.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
                throw new ViperException(ErrorCodes.SdReadError, String.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
        }

        public void EndWrite(IMultiSlice slice)
        {
            var response = _api.EndVerifyData(_parameters.BusyTimeoutMs, 0L);
            if(response.Fail)
                throw new ViperException(ErrorCodes.SdReadError, String.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
        }

        #endregion

        #region IMemoryRangeOperation Members 

        /// <summary> 
        /// Called prior to the operation being performed on the range of data 
        /// (i.e. called prior to PutData being called with data for this range) 
        /// Devices may choose to perform an operation prior to the range being written. 
        /// This can be used to perform resets or other similar activity per each range.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="startSliceIndex"></param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Standard-capacity cards are byte addressed and SDHC cards are block addressed. The
            // uint cast truncates byte offsets of 4 GiB and above.
            var startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);

            if (_parameters.SdHc)
                startOffset = (uint)startSliceIndex;

            // In simulation no command is sent, so the multi-block read and its CMD12 stop in
            // EndRange stay paired.
            if (!_parameters.Simulate)
            {
                var response = _api.SendCommand(SdCommand.ReadMultiBlock, startOffset, SdResponseType.R1, false);
                Console.WriteLine("   DUT{0} - CMD25 Stat (31-0): {1:X} {2:X} {3:X} {4:X} @ startSliceIndex:{5:X}, offset:{6:X}",
                    _parameters.DutId, response.ResponseData[3], response.ResponseData[2],
                    response.ResponseData[1], response.ResponseData[0], startSliceIndex, startOffset);

                // Address out of range?
                if ((response.ResponseData[3] & (byte)SdCmd25Response.AddressOutOfRange) == (byte)SdCmd25Response.AddressOutOfRange)
                {
                    throw new ViperException(ErrorCodes.SdReadError, 
                        String.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", startOffset));
                }
            }
        }

        #endregion

        #region IConsumeData Members


        public void EndRange(int[] rangeCrc)
        {
            if (!_parameters.Simulate)
            {
                // CMD12 ends the open-ended CMD18 read started in BeginRange.
                _api.SendCommand(SdCommand.StopTrans, _parameters.Rca, SdResponseType.R1b, isAppCommand: false);
            }
        }

        #endregion

        #region Implementation of IOperation

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return true; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public bool RunSerial { get { return false; } }
        public virtual bool Test(Collection<DriverValidationError> errors)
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

        #endregion

    }

}
