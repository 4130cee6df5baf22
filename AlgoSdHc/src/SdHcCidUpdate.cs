/*
 * Sends SdCommand.SendCid to the card at the relative address in _parms.Rca, expecting an R2
 * response. It stores the response bytes in _parms.Cid, replacing whatever an earlier step put
 * there, so anything that later reads the shared parameters sees this CID. It is optional, leaves
 * the card unchanged and may run on a parallel thread.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;

namespace AlgoSdHc
{
    /// <summary>
    /// Reads the card's CID again after the ID check, so the device info reports the CID of the
    /// card that passed it.
    /// </summary>
    [Serializable]
    class SdHcCidUpdate : IRun, IOperation
    {
        private SdParameters _parms;
        private SdPhy.ISdApi _api;

        public SdHcCidUpdate(SdPhy.ISdApi api, SdParameters parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public bool Optional { get { return true; } }

        public bool Enabled { get; set; }

        public string Name { get { return "CID update"; } }
        public bool ModifiesDevice { get { return false; } }

        public void Run()
        {
            // _parms.Rca must already be set, since it is sent as the command argument.
            SdResponse response = _api.SendCommand(SdCommand.SendCid, _parms.Rca, SdResponseType.R2, false);
            _parms.Cid = response.ResponseData;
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
    }
}
