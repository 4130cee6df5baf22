/*
 * Logs the CSD bytes held in the shared SdParameters, under a header naming the DUT. It is an
 * optional host operation that leaves the card unchanged and may run on a parallel thread. Run
 * sends no command: it prints only what _parms.Csd already holds, so the step that fills it must
 * run first.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;

namespace AlgoSdHc
{
    /// <summary>
    /// Writes the CSD that the card start-up read into the log, for the DUT it came from.
    /// </summary>
    [Serializable]
    class AlgoSdPrintCsd : IRun, IOperation
    {
        private SdParameters _parms;
        private SdPhy.ISdApi _api;

        public AlgoSdPrintCsd(SdPhy.ISdApi api, SdParameters parms)
        {
            _api = api;
            _parms = parms;
            // Starts enabled; Host.Execute skips any operation whose Enabled is false.
            Enabled = true;
        }

        public bool Optional { get { return true; } }

        public bool Enabled { get; set; }

        public string Name { get { return "Print CSD"; } }
        public bool ModifiesDevice { get { return false; } }

        public void Run()
        {
            // With DutId 1 the header reads "DUT1 CSD (bits 7-0 first):", followed by the bytes.
            _parms.WriteBufferToLogFile(String.Format("DUT{0} CSD (bits 7-0 first):", _parms.DutId), _parms.Csd);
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
