/*
 * Writes data to an SD card page by page through the ISdApi interface, with each slice being one
 * page. BeginRange opens a multi-block write at the range's start address and EndRange closes it
 * with a stop-transmission command; both skip the card commands when simulation is on. BeginWrite
 * and EndWrite bracket groups of slices through the API and turn any failed response into a
 * ViperException carrying the slice offset.
 */
using System;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace Sd
{
    [Serializable]
    public class SdWriteOperation : IConsumeDataV3
    {
        private bool _enabled;
        private SdParameters _parameters;
        private ISdApi _api;

        public SdWriteOperation(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
            _enabled = true;
        }

        public long SliceSize
        {
            get { return _parameters.PageSize; }
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Passes the number of slices in this group and the page size, so the API knows how
            // many bytes to expect.
            var response = _api.BeginWriteData(slice.NumberOfSlices, _parameters.PageSize);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.OperationFailed,
                    string.Format("Cache begin write error at Page: {0} - {1}",
                    slice.SliceOffset, response.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // EndWriteData is given the busy timeout, so a card that stays busy longer than
            // BusyTimeoutMs is reported as a failure.
            var response = _api.EndWriteData(_parameters.BusyTimeoutMs);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.OperationFailed,
                    string.Format("Cache end write error at Page: {0} - {1}",
                    slice.SliceOffset, response.ResponseString));
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // send write command
            var address = (uint)(startSliceIndex * region.SliceSizeBytes);
            // Standard-capacity cards take a byte address, while SDHC cards take a block index.
            // For example, with start slice 4 and 512-byte slices, the address is 2048, or 4 on an
            // SDHC card.
            if (_parameters.SdHc)
            {
                address = (uint)startSliceIndex;
            }

            if (_parameters.Simulate == false)
            {
                var response = _api.SendCommand(SdCommand.WriteMultBlock, address, SdResponseType.R1, false);
                // Tests the address-out-of-range flag in the fourth byte of the R1 response to the
                // multi-block write command.
                if ((response.ResponseData[3] & (byte)SdCmd25Response.AddressOutOfRange) == (byte)SdCmd25Response.AddressOutOfRange)
                {
                    throw new ViperException(ErrorCodes.OperationFailed, string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
                }
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            if (_parameters.Simulate == false)
            {
                // end trans
                var response = _api.SendCommand(SdCommand.StopTrans, _parameters.Rca, SdResponseType.R1b, false);
                // The stop command uses an R1b response, and any status other than Ok fails the
                // range with SdWriteError for this DUT.
                if (response.Status != SdResponseStatus.Ok)
                {
                    throw new ViperException(ErrorCodes.SdWriteError,
                        string.Format("DUT{0}: CMD12 - stop transmission failed at the end of the write range: {1}", _parameters.DutId, response.Status));
                }
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Returns false without adding anything to the errors collection. Test does the same,
            // and Get and Put return null.
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
