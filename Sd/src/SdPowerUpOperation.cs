/*
 * Powers the device by applying VCC and then VIO at voltages that can be set after construction.
 * Both rails are 3.3 V by default. It reads no SdParameters and sends no card commands.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using SdPhy;

namespace Sd
{
    /// <summary>
    /// This class provides the power up operation.
    /// </summary>
    [Serializable]
    public class SdPowerUpOperation : IRun, IOperation
    {
        private readonly ISdApi _api;

        /// <summary>
        /// Voltage to apply to VCC
        /// </summary>
        public float VccVoltage { get; set; }

        /// <summary>
        /// Voltage to apply to VIO
        /// </summary>
        public float VioVoltage { get; set; }

        private bool _enabled = true;

        /// <summary>
        /// Power up operation.
        /// </summary>
        /// <param name="api"></param>
        public SdPowerUpOperation(ISdApi api)
        {
            // Both rails default to 3.3 V; set VccVoltage and VioVoltage before Run to change
            // them.
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
            _api = api;
        }

        #region IRun Members

        public void Run()
        {
            // VCC is raised before VIO, and each call uses the property value at the time Run
            // executes.
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
        }

        #endregion

        #region Implementation of IOperation

        /// <summary>
        /// Always returns true, so the voltage values are not checked before Run.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "Power Up"; } }
        public bool ModifiesDevice { get { return true; } }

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
