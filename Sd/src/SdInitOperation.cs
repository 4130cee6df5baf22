/*
 * Brings a powered card from idle to ready at a 4 MHz clock. It sends CMD0, then CMD8, which must
 * be echoed for SD 2.0, then repeats CMD55/ACMD41 until the card reports ready or InitTimeoutMs
 * runs out. A ready card must also report high capacity, or the step fails. When the ACMD41
 * argument requested it and the card agrees, CMD11 and a pin check carry out the signaling voltage
 * switch and stop the clock. Sd20 and SdHc are written into the shared SdParameters, and every
 * failing step throws a ViperException that carries the DUT number.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using Sd;
using System.Threading;
using SdPhy;
using ViperExceptions;
using AlgoFoundation;

namespace Sd
{
    /// <summary>
    /// Initialization processes.
    /// </summary>
    [Serializable]
    public class SdInitOperation : IRun, IOperation
    {
        private readonly SdParameters _parameters;
        private readonly ISdApi _api;

        /// <summary>
        /// FPGA hack for response bit 31 always high.
        /// </summary>
        public bool FpgaBit31Issue { get; set; }

        private bool _enabled = true;
        private bool _useSdr = true;

        /// <summary>
        /// Environment to perform initialization.
        /// </summary>
        /// <param name="api">core api.</param>
        /// <param name="parameters">pertinent p</param>
        /// <param name="useSdr"></param>
        public SdInitOperation(ISdApi api, SdParameters parameters, bool useSdr = false)
        {
            _parameters = parameters;
            _api = api;
            FpgaBit31Issue = false;
            // The optional argument defaults to false and replaces the field's initial true; only
            // this value decides whether ACMD41 asks for the voltage switch.
            _useSdr = useSdr;
        }
        #region IRun Members

        public void Run()
        {
            _api.ClockSpeed = SdClock.Mhz4;
            // The code pauses briefly after the clock change before sending CMD0, which is sent
            // without waiting for a response.
            Thread.Sleep(1);
            _api.SendCommand(SdCommand.GoIdle, SdResponseType.NoResponse, false);
            CheckSd20Support();
            InitializeCard();
        }

        /// <summary>
        /// Initialize the card
        /// </summary>
        private void InitializeCard()
        {
            // Without SdHc already set, the argument is 0x00FC0000. With it set, the argument is
            // 0x51FC0000 or 0x50FC0000, which differ only in bit 24, the bit tested later before
            // SwitchVoltage.
            var argument = (uint)(0xFC << 16);

            // check for SD 2.0 support
            var longCount = 0;
            if (_parameters.SdHc)
                argument = (uint)(_useSdr ? 0x51FC0000 : 0x50FC0000);

            // The do-while sends at least one CMD55/ACMD41 pair even with a zero timeout. It
            // retries until bit 7 of ResponseData[3] is seen or the deadline passes.
            var endTime = DateTime.Now + TimeSpan.FromMilliseconds(_parameters.InitTimeoutMs);
            SdResponse responseAcmd;

            do
            {
                longCount++;
                // App command indicator
                _api.SendCommand(SdCommand.AppCmd, SdResponseType.R1, true);
                responseAcmd = _api.SendCommand(SdAppCommand.SendOpCond, argument, SdResponseType.R3, true);
                if (responseAcmd.Status != SdResponseStatus.Timeout &&
                    responseAcmd.ResponseData != null &&
                    !FpgaBit31Issue && (responseAcmd.ResponseData[3] & 0x80) != 0)
                    break;
            } while (DateTime.Now <= endTime);

            // When FpgaBit31Issue is set, the loop runs until timeout and only the ready bit check
            // is skipped; a last response that timed out or holds no data still fails.
            if (responseAcmd.Status == SdResponseStatus.Timeout ||
                responseAcmd.ResponseData == null ||
                (!FpgaBit31Issue && (responseAcmd.ResponseData[3] & 0x80) != 0x80))
                throw new ViperException(ErrorCodes.SdTimeout,
                    String.Format("DUT{0}: ACMD41 - card timed out during initialize.",_parameters.DutId));

            // Bit 6 of ResponseData[3] decides high capacity; a card without it is marked non-SDHC
            // and rejected.
            if ((responseAcmd.ResponseData[3] & 0x40) == 0x40)
            {
                _parameters.SdHc = true;

                // CMD11 is sent only when the argument carried bit 24 and the card set bit 0 of
                // ResponseData[3], so with useSdr false no voltage switch happens.
                if ((argument & 0x01000000) != 0 && (responseAcmd.ResponseData[3] & 0x01) == 0x01)
                {
                    SwitchVoltage();
                }
            }
            else
            {
                _parameters.SdHc = false;
                throw new ViperException(ErrorCodes.SdResponseIllegalCommand,
                    String.Format("DUT{0}: ACMD41 - card isn't SDHC/SDXC.",_parameters.DutId));
            }
        }

        /// <summary>
        /// Switch voltage
        /// </summary>
        private void SwitchVoltage()
        {
            var response = _api.SendCommand(SdCommand.VoltSwitch, SdResponseType.R1, false);
            if (response.Status == SdResponseStatus.Timeout)
            {
                throw new ViperException(ErrorCodes.SdTimeout,
                    String.Format("DUT{0}: CMD11 - card timed out during voltage switch.",_parameters.DutId));
            }

            // Bit 0 of ResponseData[1] must be set. After that, each of the five listed pins must
            // read low, and only then is the clock stopped.
            if ((response.ResponseData[1] & 0x01) != 0x01)
            {
                throw new ViperException(ErrorCodes.SdResponseIllegalCommand,
                    String.Format("DUT{0}: CMD11 - Not ready for data after response.",_parameters.DutId));
            }

            foreach (string pin in new[] { "EX9", "EX10", "EX11", "EX12", "EX17"})
            {
                if (_api.ReadPin(pin))
                    throw new ViperException(ErrorCodes.CmdOrDataLineNotLow,
                        String.Format("DUT{0}: Voltage Switch Sequence - Step #3 failed (CMD/DATA pins not low).",_parameters.DutId));
            }
            _api.StopClock();
        }

        private void CheckSd20Support()
        {
            // The argument is 0x1AA. The card passes only if the R7 response has more than two
            // bytes, with byte 0 equal to 0xAA and byte 1 equal to 0x01.
            var argument = (uint)(0x1 << 8 | 0xAA);
            var response = _api.SendCommand(SdCommand.SendIntCond, argument, SdResponseType.R7, true);

            if (response.Status == SdResponseStatus.Timeout)
            {
                throw new ViperException(ErrorCodes.SdTimeout,
                    String.Format("DUT{0}: CMD8 - card timed out during check for SD 2.0 support.",_parameters.DutId));
            }
            if (response.ResponseData.Length > 2 &&
                response.ResponseData[0] == 0xAA && response.ResponseData[1] == 0x01)
            {
                _parameters.Sd20 = true;
            }
            else
            {
                throw new ViperException(ErrorCodes.SdResponseIllegalCommand,
                    String.Format("DUT{0}: CMD8 - check for SD 2.0 support failed (31-0): ",_parameters.DutId) +
                    String.Format("{0:X}-{1:X}-{2:X}-{3:X}", response.ResponseData[3], response.ResponseData[2],
                        response.ResponseData[1], response.ResponseData[0]));
            }
        }


        #endregion

        #region Implementation of IOperation

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "Initialize - Signaling Voltage Switch"; } }
        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return true; } }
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
