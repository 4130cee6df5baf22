namespace Sd
{
    using System;
    using System.Threading;
    using DataIO.Viper.DriverInterface.Driver;
    using SdPhy;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Streams the user region out of the card with one multi-block read per range. BeginRange must
    /// run first, because it stores the region that Read uses for the slice size.
    /// </summary>
    [Serializable]
    public class SdReadOperation : IProduceDataV3
    {
        private readonly ISdApi _api;
        private readonly SdParameters _parameters;
        private bool _enabled = true;
        private IMemoryRegion _currentRegion;
        
        public long SliceSize
        {
            // Slice size comes from the shared parameters, while Read uses the region's
            // SliceSizeBytes. The two are separate values.
            get { return _parameters.PageSize; }
        }

        public SdReadOperation(ISdApi api, SdParameters parameters)
        {
            _api = api;
            _parameters = parameters;
        }

        public void Read(IMultiSlice dataSlice)
        {
            // Relies on _currentRegion having been set by BeginRange. If it is called before
            // BeginRange, it throws a null reference exception.
            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, _parameters.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;

            // Byte addressing for standard-capacity cards: slice 3 * 512 bytes = 1536. Casting to
            // uint keeps only the low 32 bits of larger offsets.
            uint dataAddress = (uint) (startSliceIndex*region.SliceSizeBytes);

            // High-capacity cards take a block number, so slice 3 is sent as 3.
            if (_parameters.SdHc)
            {
                dataAddress = (uint) startSliceIndex;
            }

            // Opens an open-ended multi-block read. EndRange must close it with a stop command.
            _api.SendCommand(SdCommand.ReadMultiBlock, dataAddress, SdResponseType.R1, false);
        }

        public void EndRange(int[] rangeCrc)
        {
            // The stop command returns a busy (R1b) response. Waiting here keeps the next command
            // from being sent while the card is still busy.
            _api.SendCommand(SdCommand.StopTrans, SdResponseType.R1b, false);
            _api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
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
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        #region IDriverBase
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// GetData is called by the downstream driver. Use to retrieve requested data.
        /// a <code>String</code> of request.  Compose the data as a byte array and return it.
        /// </summary>
        /// <param name="obj">Object requested by downstream driver</param>
        /// <returns>The requested data as byte array.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Put is called by the downstream driver. Allows downstream driver to send data back.
        /// If the data is received, throw an ApplicationException if it can't be handled.
        /// Many drivers can throw NotImplementedException because they have no data to send.
        /// The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="dat">byte array containing the data to put.</param>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Same rules apply as GetData.
        /// </summary>
        /// <param name="msg">Object requested by downstream driver</param>
        /// <returns>The requested data as a string.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// 1. Handles any forwarded request from the downstream driver.
        /// 2. Put is called by the downstream driver.  Allows downstream driver to send data back.
        /// 3. If the data is received, throw an ApplicationException if it can't be handled.
        /// 4. Many drivers can throw NotImplementedException because they have no data to send.
        /// 5. The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// 6. Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="x">Object data to put.</param>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Brings an eMMC device from idle to the transfer state at the configured bus width and
    /// timing. It skips every card access when Simulate is set.
    /// </summary>
    [Serializable]
    public class EmmcInitOperation : IRun
    {
        private readonly ISdApi _api;
        private readonly SdParameters _parms;
        private bool _enabled = true;

        public EmmcInitOperation(ISdApi api, SdParameters parms)
        {
            _api = api;
            _parms = parms;
        }

        public void Run()
        {
            if (!_parms.Simulate)
            {
                // Card identification must run at the slow 400 kHz clock in single data rate.
                // Faster settings are only applied at the end through the switch commands.
                _api.ClockSpeed = SdClock.Clock400;
                _api.DataMode = SdDataMode.SDR;

                //These go idle commands seem to be needed
                for (int i = 0; i < 5; i++)
                {
                    // The idle command is sent five times with no response expected, before any
                    // voltage negotiation starts.
                    _api.SendCommand(SdCommand.GoIdle, SdResponseType.NoResponse, false);
                }

                // Steps must stay in this order: operating conditions, CID, relative address, CSD,
                // select, then the mode switches. Each step needs the card in the state the one
                // before it leaves.
                InitCard();
                GetCid();
                GetRca();
                GetCsd();

                SelectCard();

                SetHighSpeedMode();

                SetBusMode();
            }
        }

        private void SetHighSpeedMode()
        {
            // Switch command argument 0x03B90100: write-byte access (0x03) to EXT_CSD byte 185
            // (0xB9), high-speed timing, with value 1.
            _api.SendCommand(SdCommand.SwitchFunc, 0x03b90100, SdResponseType.R1b, false);
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
        }

        private void SetBusMode()
        {
            // Switch command write-byte access to EXT_CSD byte 183 (0xB7), the bus width. The
            // value byte is added below.
            uint value = 0x03b70000;

            if (_parms.DataMode == SdDataMode.DDR)
            {
                // DDR adds 0x0400 to the value byte. Example: 8-bit DDR gives 0x03B70000 + 0x0400
                // + 0x0200 = 0x03B70600.
                value = value + 0x0400;
            }

            if (_parms.DataWidth == SdDataWidth.Eight)
            {
                value = value + 0x0200;
            }
            else
            {
                // Any width other than Eight is sent as 4-bit: 8-bit SDR gives 0x03B70200, and
                // every other width gives 0x03B70100.
                value = value + 0x0100;
            }

            _api.SendCommand(SdCommand.SwitchFunc, value, SdResponseType.R1b, false);
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
        }

        private void GetCsd()
        {
            _api.SendCommand(SdCommand.SendCsd, _parms.Rca, SdResponseType.R2, false);
        }

        private void GetCid()
        {
            // Sent with the current Rca, which is still whatever the shared parameters held before
            // GetRca runs. The raw response bytes become the Cid.
            SdResponse cid = _api.SendCommand(SdCommand.SendCid, _parms.Rca, SdResponseType.R2, false);
            _parms.Cid = cid.ResponseData;
        }

        private void InitCard()
        {
            {
                SdResponse response;
                // Bit 30 asks for sector (block) addressing.
                uint voltageArg = 0x40000000;
                switch (_parms.IoVoltage)
                {
                    case SdVoltage.V1_8:
                        // Bit 7 selects the 1.70 to 1.95 V range.
                        voltageArg |= 0x80;
                        break;

                    case SdVoltage.V3_3:
                        // Replaces the whole argument: sector mode plus the 2.7 to 3.6 V window
                        // bits.
                        voltageArg = 0x40FF8000;
                        break;

                    default:
                        throw new Exception("Unsupported IoVoltage");
                }

                //We'll try and initialize the device until the busy bit goes low or it times out the atempts
                DateTime tryUntil = DateTime.Now + TimeSpan.FromMilliseconds(_parms.InitTimeoutMs); //Executing go idles and all may take a while.
                int i = 0;
                bool timedOut = false;
                while (true)
                {
                    response = _api.SendCommand(SdCommand.SendOpCond, voltageArg, SdResponseType.R3, true);

                    if ((response.Status != SdResponseStatus.Ok) && (response.ResponseData != null) &&
                        ((response.ResponseData[3] & 0x80) != 0))
                    {
                        break;
                    }

                    // Once timedOut is set, one more attempt is sent before this throws. A device
                    // that becomes ready on that last try still passes.
                    if (timedOut)
                    {
                        throw new Exception("Sd card timed out during initalize");
                    }

                    if (DateTime.Now > tryUntil)
                    {
                        // Timing out needs both conditions: the deadline has passed and more than
                        // 10 attempts have been made. This gives a short InitTimeoutMs at least 12
                        // tries.
                        if (i > 10)
                        {
                            timedOut = true;
                        }
                    }

                    i++;
                }
            }
        }

        private void GetRca()
        {
            SdResponse rca = _api.SendCommand(SdCommand.SendRca, SdResponseType.R1, false);
            // Precedence: + binds tighter than <<. So (byte2 + (byte3 << 8)) is moved into the
            // upper 16 bits. Example: byte2 = 0x01 and byte3 = 0x00 give 0x00010000, the form
            // later commands expect as their argument.
            _parms.Rca = (uint) rca.ResponseData[2] + (((uint) rca.ResponseData[3]) << 8) << 16;

            // Reads the CSD again with the new address. Run() also reads it once more right after
            // this call.
            _api.SendCommand(SdCommand.SendCsd, _parms.Rca, SdResponseType.R2, false);
        }

        private void GetStatus()
        {
            SdResponse response = _api.SendCommand(SdCommand.SendStatus, _parms.Rca, SdResponseType.R1, false);
            // The card state is in status bits 12 to 9. With byte 0 holding bits 7 to 0, these are
            // bits 4 to 1 of byte 1.
            int state = (response.ResponseData[1] >> 1) & 0xF;
            Console.WriteLine("CMD13 Stat (31-0): {0:X} {1:X} {2:X} {3:X} - STATE: {4}", response.ResponseData[3],
                              response.ResponseData[2], response.ResponseData[1], response.ResponseData[0], state);
        }

        private void SelectCard()
        {
            {
                // Selecting moves the card into the transfer state. Busy must clear before the
                // mode switches are sent.
                _api.SendCommand(SdCommand.SelectCard, _parms.Rca, SdResponseType.R1b, false);

                _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
            }
        }

        #region IDriverBase
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Always returns false, so this operation never reports itself as valid.
            return false;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Emmc Initialize"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// GetData is called by the downstream driver. Use to retrieve requested data.
        /// a <code>String</code> of request.  Compose the data as a byte array and return it.
        /// </summary>
        /// <param name="obj">Object requested by downstream driver</param>
        /// <returns>The requested data as byte array.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Put is called by the downstream driver. Allows downstream driver to send data back.
        /// If the data is received, throw an ApplicationException if it can't be handled.
        /// Many drivers can throw NotImplementedException because they have no data to send.
        /// The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="dat">byte array containing the data to put.</param>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Same rules apply as GetData.
        /// </summary>
        /// <param name="msg">Object requested by downstream driver</param>
        /// <returns>The requested data as a string.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// 1. Handles any forwarded request from the downstream driver.
        /// 2. Put is called by the downstream driver.  Allows downstream driver to send data back.
        /// 3. If the data is received, throw an ApplicationException if it can't be handled.
        /// 4. Many drivers can throw NotImplementedException because they have no data to send.
        /// 5. The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// 6. Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="x">Object data to put.</param>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Removes power from the device. The parameters argument is accepted but not stored.
    /// </summary>
    [Serializable]
    public class SdPowerDownOperation : IRun
    {
        private readonly ISdApi _api;
        private bool _enabled = true;

        public SdPowerDownOperation(ISdApi api, SdParameters parameters)
        {
            _api = api;
        }

        public bool DeviceProgrammingSuccessful { get; set; }

        public void Run()
        {
            // Core supply (Vcc) is switched off before I/O supply (Vio).
            _api.VccPowerDown();
            _api.VioPowerDown();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Power Down"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        #region IDriverBase

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// GetData is called by the downstream driver. Use to retrieve requested data.
        /// a <code>String</code> of request.  Compose the data as a byte array and return it.
        /// </summary>
        /// <param name="msg">Object requested by downstream driver</param>
        /// <returns>The requested data as byte array.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Put is called by the downstream driver. Allows downstream driver to send data back.
        /// If the data is received, throw an ApplicationException if it can't be handled.
        /// Many drivers can throw NotImplementedException because they have no data to send.
        /// The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="dat">byte array containing the data to put.</param>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Same rules apply as GetData.
        /// </summary>
        /// <param name="msg">Object requested by downstream driver</param>
        /// <returns>The requested data as a string.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// 1. Handles any forwarded request from the downstream driver.
        /// 2. Put is called by the downstream driver.  Allows downstream driver to send data back.
        /// 3. If the data is received, throw an ApplicationException if it can't be handled.
        /// 4. Many drivers can throw NotImplementedException because they have no data to send.
        /// 5. The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// 6. Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="x">Object data to put.</param>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// First half of the 1.8 V I/O adjustment. It only changes the I/O rail, and SdVoltChangeP2
    /// then restarts the clock.
    /// </summary>
    [Serializable]
    public class SdVoltChange : IRun
    {
        private readonly ISdApi _api;
        private bool _enabled = true;

        public SdVoltChange(ISdApi api)
        {
            _api = api;
        }

        public void Run()
        {
            // The level is fixed at 1.8 V here and does not follow the IoVoltage setting.
            _api.VioAdjOnlyPowerUp(1.8f);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Initialize - 1.8V Adjustment P1"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            // Marked to run serially, because it changes a supply rail rather than transferring
            // data.
            get { return true; }
        }

        #region IDriverBase

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// GetData is called by the downstream driver. Use to retrieve requested data.
        /// a <code>String</code> of request.  Compose the data as a byte array and return it.
        /// </summary>
        /// <param name="msg">Object requested by downstream driver</param>
        /// <returns>The requested data as byte array.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Put is called by the downstream driver. Allows downstream driver to send data back.
        /// If the data is received, throw an ApplicationException if it can't be handled.
        /// Many drivers can throw NotImplementedException because they have no data to send.
        /// The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="dat">byte array containing the data to put.</param>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Same rules apply as GetData.
        /// </summary>
        /// <param name="msg">Object requested by downstream driver</param>
        /// <returns>The requested data as a string.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// 1. Handles any forwarded request from the downstream driver.
        /// 2. Put is called by the downstream driver.  Allows downstream driver to send data back.
        /// 3. If the data is received, throw an ApplicationException if it can't be handled.
        /// 4. Many drivers can throw NotImplementedException because they have no data to send.
        /// 5. The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// 6. Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="x">Object data to put.</param>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Second half of the 1.8 V adjustment. It gives the rail time to settle before and after the
    /// clock starts again.
    /// </summary>
    [Serializable]
    public class SdVoltChangeP2 : IRun
    {
        private readonly ISdApi _api;
        private bool _enabled = true;

        public SdVoltChangeP2(ISdApi api)
        {
            _api = api;
        }

        public void Run()
        {
            // Waits 10 ms after the voltage change before the clock is started.
            Thread.Sleep(10);
            _api.StartClock();
            // Waits 2 ms with the clock running before the next operation sends commands.
            Thread.Sleep(2);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Initialize - 1.8V Adjustment P2"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return true; }
        }

        #region IDriverBase

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// GetData is called by the downstream driver. Use to retrieve requested data.
        /// a <code>String</code> of request.  Compose the data as a byte array and return it.
        /// </summary>
        /// <param name="msg">Object requested by downstream driver</param>
        /// <returns>The requested data as byte array.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Put is called by the downstream driver. Allows downstream driver to send data back.
        /// If the data is received, throw an ApplicationException if it can't be handled.
        /// Many drivers can throw NotImplementedException because they have no data to send.
        /// The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="dat">byte array containing the data to put.</param>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Handles any forwarded request from the downstream driver.
        /// Same rules apply as GetData.
        /// </summary>
        /// <param name="msg">Object requested by downstream driver</param>
        /// <returns>The requested data as a string.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// 1. Handles any forwarded request from the downstream driver.
        /// 2. Put is called by the downstream driver.  Allows downstream driver to send data back.
        /// 3. If the data is received, throw an ApplicationException if it can't be handled.
        /// 4. Many drivers can throw NotImplementedException because they have no data to send.
        /// 5. The exception will be caught and ignored.  UI drivers should send a Netsted Control
        /// 6. Button click, such as GainFire_ButtonClicked.
        /// </summary>
        /// <exception cref = "ApplicationException">
        /// Thrown when the provided String does not match a resource request.
        /// </exception>
        /// <param name="x">Object data to put.</param>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
