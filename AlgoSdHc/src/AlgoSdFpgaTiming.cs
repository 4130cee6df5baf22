using System;

using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using Sd;
using SdPhy;

namespace AlgoSdHc
{
    /// <summary>
    /// One instance serves a single socket. The socket is picked by _parms.DutId at run time, and
    /// the clock comes in through the constructor.
    /// </summary>
    [Serializable]
    public class AlgoSdFpgaTiming : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        SdPhy.ISdApi _api;

        Sd.SdParameters _parms;

        SdPhy.SdClock _clockValue;

        /// <summary>
        /// The eight per-socket values are editable at cell-test level. Run picks exactly one of
        /// them, so a new socket count needs both a property and a branch in Run.
        /// </summary>
        [Configurable("Latching tuning Value for Socket 1", ConfigurationAccess.CellTest, "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut1 { get; set; }

        [Configurable("Latching tuning Value for Socket 2", ConfigurationAccess.CellTest, "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut2 { get; set; }

        [Configurable("Latching tuning Value for Socket 3", ConfigurationAccess.CellTest, "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut3 { get; set; }

        [Configurable("Latching tuning Value for Socket 4", ConfigurationAccess.CellTest, "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut4 { get; set; }

        [Configurable("Latching tuning Value for Socket 5", ConfigurationAccess.CellTest, "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut5 { get; set; }

        [Configurable("Latching tuning Value for Socket 6", ConfigurationAccess.CellTest, "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut6 { get; set; }

        [Configurable("Latching tuning Value for Socket 7", ConfigurationAccess.CellTest, "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut7 { get; set; }

        [Configurable("Latching tuning Value for Socket 8", ConfigurationAccess.CellTest, "This value will delay the latch timing after the clock edge - 16 ticks between clock edges")]
        public uint LatchTuningValueDut8 { get; set; }

        public AlgoSdFpgaTiming(SdPhy.ISdApi api, Sd.SdParameters parms, SdPhy.SdClock clockValue)
        {
            this._api = api;
            this._parms = parms;
            this._clockValue = clockValue;

            // Defaults are parsed as hexadecimal strings, so "09000088" becomes 0x09000088. Any
            // string edited here must stay valid hex that fits in a uint, or construction throws.
            this.LatchTuningValueDut1 = uint.Parse("09000088", System.Globalization.NumberStyles.HexNumber);
            this.LatchTuningValueDut2 = uint.Parse("09000033", System.Globalization.NumberStyles.HexNumber);
            this.LatchTuningValueDut3 = uint.Parse("09000033", System.Globalization.NumberStyles.HexNumber);
            this.LatchTuningValueDut4 = uint.Parse("09000044", System.Globalization.NumberStyles.HexNumber);
            this.LatchTuningValueDut5 = uint.Parse("09000011", System.Globalization.NumberStyles.HexNumber);
            this.LatchTuningValueDut6 = uint.Parse("09000022", System.Globalization.NumberStyles.HexNumber);
            this.LatchTuningValueDut7 = uint.Parse("09000000", System.Globalization.NumberStyles.HexNumber);
            this.LatchTuningValueDut8 = uint.Parse("09000011", System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// returns false if enabled
        /// </summary>
        public bool Optional
        {
            // Always false, so the scheduler cannot treat this timing step as optional.
            get { return false; }
        }
        /// <summary>
        /// Is this utility enabled? (activated like the "optional" flag)
        /// </summary>
        [Configurable("Update eMMC FPGA timing - Enable", ConfigurationAccess.Program, "To enable or disable the operation on updating the FPGA tuning registers")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Name of the type of this operation
        /// </summary>
        public string Name
        {
            // The operation name is fixed text used to identify this operation to the user.
            get { return "Update eMMC FPGA timing"; }
        }
        /// <summary>
        /// Recommend to user that results should not be used.
        /// </summary>
        public bool ModifiesDevice
        {
            // Only an FPGA register on the programmer side is written, not the card, so this
            // reports false.
            get { return false; }
        }
        /// <summary>
        /// Tells scheduler that run in serial is not necessary, for performance reasons
        /// </summary>
        public bool RunSerial
        {
            // Each instance touches only its own socket's latch register, which is why it reports
            // false here.
            get { return false; }
        }

        /// <summary>
        /// Writes the latch tuning value of the current socket to the FPGA and logs the value read back
        /// </summary>
        public void Run()
        {
            // The DutId checks are independent ifs rather than else-ifs. A DutId outside 1..8
            // writes nothing, but the read-back below still runs and logs whatever the register
            // holds.
            if (_parms.DutId == 1)
            {
                // At 1 MHz the configured value is written unchanged. At every other clock,
                // 0x1000000 is subtracted first. For example, 0x09000088 becomes 0x08000088, so
                // only the top byte drops by one and the low bytes stay the same.
                if(_clockValue == SdClock.Sd1MHz)
                    SetFpgaLatchValue(LatchTuningValueDut1);
                else
                    SetFpgaLatchValue(LatchTuningValueDut1 - 0x1000000);
            }
            if (_parms.DutId == 2)
            {
                if(_clockValue == SdClock.Sd1MHz)
                    SetFpgaLatchValue(LatchTuningValueDut2);
                else
                    SetFpgaLatchValue(LatchTuningValueDut2 - 0x1000000);
            }
            if (_parms.DutId == 3)
            {
                if(_clockValue == SdClock.Sd1MHz)
                    SetFpgaLatchValue(LatchTuningValueDut3);
                else
                    SetFpgaLatchValue(LatchTuningValueDut3 - 0x1000000);
            }
            if (_parms.DutId == 4)
            {
                if(_clockValue == SdClock.Sd1MHz)
                    SetFpgaLatchValue(LatchTuningValueDut4);
                else
                    SetFpgaLatchValue(LatchTuningValueDut4 - 0x1000000);
            }
            if (_parms.DutId == 5)
            {
                if(_clockValue == SdClock.Sd1MHz)
                    SetFpgaLatchValue(LatchTuningValueDut5);
                else
                    SetFpgaLatchValue(LatchTuningValueDut5 - 0x1000000);
            }
            if (_parms.DutId == 6)
            {
                if(_clockValue == SdClock.Sd1MHz)
                    SetFpgaLatchValue(LatchTuningValueDut6);
                else
                    SetFpgaLatchValue(LatchTuningValueDut6 - 0x1000000);
            }
            if (_parms.DutId == 7)
            {
                if(_clockValue == SdClock.Sd1MHz)
                    SetFpgaLatchValue(LatchTuningValueDut7);
                else
                    SetFpgaLatchValue(LatchTuningValueDut7 - 0x1000000); 
            }
            if (_parms.DutId == 8)
            {
                if(_clockValue == SdClock.Sd1MHz)
                    SetFpgaLatchValue(LatchTuningValueDut8);
                else
                    SetFpgaLatchValue(LatchTuningValueDut8 - 0x1000000); 
            }

            // The value is read back after the write, so the log shows what the FPGA actually
            // holds rather than what was requested.
            CheckFpgaLatchValue();
        }
        /// <summary>
        /// Returns data applied from previous operations
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            // No data passes through this operation, so null is returned.
            return null;
        }
        /// <summary>
        /// Applies data to algorithm
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        /// <summary>
        /// Default validation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Always false. Nothing is checked before Run.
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
            // Always false, so a failed run is never retried.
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

        /// <summary>
        /// Always returns false whether or not the write took effect, and the caller ignores the
        /// result.
        /// </summary>
        private bool SetFpgaLatchValue(uint value)
        {
            _api.SetLatchRegisterValue(value);
            return false;
        }

        private bool CheckFpgaLatchValue()
        {
            long returnValue = _api.GetLatchRegisterValue();
            // Printed to the console in hexadecimal, for comparison with the configured hex
            // values.
            Console.WriteLine(@"   DUT{0} - TuningValue: {1:X} ", _parms.DutId, returnValue);
            return false;
        }
    }
}
