/*
 * Takes an initialized card into data-transfer state and raises its bus speed. Run identifies and
 * selects the card, sets a 4-bit bus, sends a CMD6 switch chosen from DataMode and ClockSpeed, and
 * then copies the clock, mode, width and simulation settings onto the api. For the SDR200 clock it
 * also sweeps 64 sampling-delay steps with CMD19. For each bit offset it picks the step farthest
 * from the failing ones and writes the per-offset and averaged delays through SetTuningValue. The
 * Cid, Rca and Csd read along the way are stored in the shared SdParameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using Sd;
using SdPhy;
using ViperExceptions;

namespace Sd
{
    /// <summary>
    /// Changes the bus width and speed of the card after initialization.
    /// </summary>
    [Serializable]
    public class SdBusSpeedChange : IRun, IOperation
    {
        private readonly SdParameters _parameters;
        private readonly ISdApi _api;

        /// <summary>
        /// Expected tuning-block content; stage 1 compares the first 64 bytes of each read against
        /// it bit by bit.
        /// </summary>
        private static readonly byte[] TuningBlock = new byte[]
        {
            0xff  ,0x0f  ,0xff  ,0x00  ,0xff  ,0xcc  ,0xc3  ,0xcc  ,0xc3  ,0x3c  ,0xcc  ,0xff  ,0xfe  ,0xff  ,0xfe  ,0xef  ,
            0xff  ,0xdf  ,0xff  ,0xdd  ,0xff  ,0xfb  ,0xff  ,0xfb  ,0xbf  ,0xff  ,0x7f  ,0xff  ,0x77  ,0xf7  ,0xbd  ,0xef  ,
            0xff  ,0xf0  ,0xff  ,0xf0  ,0x0f  ,0xfc  ,0xcc  ,0x3c  ,0xcc  ,0x33  ,0xcc  ,0xcf  ,0xff  ,0xef  ,0xff  ,0xee  ,
            0xff  ,0xfd  ,0xff  ,0xfd  ,0xdf  ,0xff  ,0xbf  ,0xff  ,0xbb  ,0xff  ,0xf7  ,0xff  ,0xf7  ,0x7f  ,0x7b  ,0xde  ,
        };


        private bool _enabled = true;

        public SdBusSpeedChange(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
        }

        #region IRun Members

        public void Run()
        {
            // CMD3 must come before the later steps, because CMD9, CMD7 and CMD55 all send the RCA
            // that it stores.
            GetCid();                       // CMD2 - read CID
            GetRca();                       // CMD3 - read RCA
            SelectCard();                   // CMD7 - select the card
            ChangeTo4BitBus();              // ACMD6 - Change to 4 bit bus

            SwitchFunctionCmd();            // CMD6 - switch to UHS I mode
            
            // These settings are applied only after CMD6, so identification, selection and the
            // switch all run at the clock that was already in effect.
            _api.ClockSpeed = _parameters.ClockSpeed;
            _api.DataMode = _parameters.DataMode;
            _api.DataWidth = _parameters.DataWidth;
            _api.SimulateData = _parameters.Simulate;

            if (_parameters.ClockSpeed == SdClock.Mhz180Sdr200)
                TuneDataSdr200();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Read the CID
        /// </summary>
        private void GetCid()
        {
            SdResponse response = _api.SendCommand(SdCommand.SendCid, _parameters.Rca, SdResponseType.R2, false);
            _parameters.Cid = response.ResponseData;
        }

        /// <summary>
        /// Read the RCA
        /// </summary>
        private void GetRca()
        {
            var response = _api.SendCommand(SdCommand.SendRca, SdResponseType.R6, false);
            // The RCA sits in bytes 2 and 3 of the R6 response, low byte first, and is shifted
            // into the upper half of the argument; bytes 0x34 and 0x12 give 0x1234, which is
            // stored as 0x12340000.
            _parameters.Rca = ((uint)response.ResponseData[2] | ((uint)response.ResponseData[3] << 8)) << 16;

            response = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdResponseType.R2, false);
            _parameters.Csd = response.ResponseData;
        }

        /// <summary>
        /// Select the card
        /// </summary>
        private void SelectCard()
        {
            var response = _api.SendCommand(SdCommand.SelectCard, _parameters.Rca, SdResponseType.R1b, false);
            // The busy wait runs before the status check, so a timed-out CMD7 still waits up to
            // BusyTimeoutMs before the exception is thrown.
            _api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);

            if (response.Status == SdResponseStatus.Timeout)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.SdTimeout,
                    String.Format("DUT{0}: CMD7 - card timed out during card selection.", _parameters.DutId));
            }
        }

        private void UnlockCard()
        {
            throw new Exception("Card is locked");
        }

        /// <summary>
        /// Change to 4 bit bus - ACMD6
        /// </summary>
        private void ChangeTo4BitBus()
        {
            // App command indicator
            _api.SendCommand(SdCommand.AppCmd, _parameters.Rca, SdResponseType.R1, false);

            // Set Bus width
            _api.SendCommand(SdAppCommand.SetBusWidth, 2, SdResponseType.R1, false);
        }

        /// <summary>
        /// Switch functions - CMD6
        /// </summary>
        private void SwitchFunctionCmd()
        {
            uint checkArgument = 0;
            uint setArgument = 0;

            // Only listed mode and clock pairs get an argument: three clocks under SDR, and
            // Mhz45Sdr50 under any other mode.
            if (_parameters.DataMode == SdDataMode.SDR)
            {
                switch (_parameters.ClockSpeed)
                {
                    case SdClock.Mhz45Sdr50:
                        setArgument = 0x80FFFFF2;
                        break;
                    case SdClock.Mhz50:
                        setArgument = 0x80FFFFF1;
                        break;
                    case SdClock.Mhz180Sdr200:
                        setArgument = 0x80FFFFF3;
                        break;
                }
            }
            else
            {
                if (_parameters.ClockSpeed == SdClock.Mhz45Sdr50)
                    setArgument = 0x80FFFFF4;
            }

            // When no pair matches, the argument stays zero and the method returns without sending
            // CMD6.
            if (setArgument == 0) return;

            var buffer = new byte[512];

            // Checking switch capabilities
            if (checkArgument != 0)
            {
                _api.SendCommand(SdCommand.SwitchFunc, checkArgument, SdResponseType.R1, false);
                _api.ReadPageWithFifoNoCrc(ref buffer, false);
            }

            // Switching to UHS I
            _api.SendCommand(SdCommand.SwitchFunc, setArgument, SdResponseType.R1, false);
            // The data block that follows CMD6 is read into buffer without a CRC check and is not
            // examined.
            _api.ReadPageWithFifoNoCrc(ref buffer, false);
        }

        /// <summary>
        /// Gives a remainder that is never negative for a positive n. C# % takes the sign of the
        /// dividend, so -3 % 64 is -3, and adding n gives 61.
        /// </summary>
        private static int EuclideanModN(int a, int n)
        {
            // Normal computers return a remainder with the sign of the dividend, not this!
            int r = a % n;
            if (r >= 0)
                return r;

            return r + n;  // we return the true result
        }

        /// <summary>
        /// Distance between two positions on a ring of n steps, taken the shorter way round; with n
        /// of 64, positions 2 and 62 are 4 apart, not 60.
        /// </summary>
        private static int DistanceModN(int a, int b, int n = 64)
        {
            return Math.Min(EuclideanModN(a - b, n), EuclideanModN(b - a, n));
        }

        /// <summary>
        /// Returns the step in 0..63 whose summed ring distance to all bad steps is largest. The
        /// strict comparison keeps the lowest step on a tie: bad steps {10, 11} give a total of 63
        /// at both 42 and 43, and 42 is returned. An empty list makes every total zero, so step 0
        /// is returned.
        /// </summary>
        internal static int MaxDistanceFromBadIndices(IEnumerable<int> badIndices)
        {
            // Starting below any possible total means step 0 is taken on the first pass, so the
            // result is never -1.
            int maxTotalDistance = int.MinValue;
            int maxIndex = -1;

            foreach (int index in Enumerable.Range(0, 64))
            {
                int totalDistance = 0;
                foreach (int badIndex in badIndices)
                {
                    totalDistance += DistanceModN(index, badIndex);
                }

                if (totalDistance > maxTotalDistance)
                {
                    maxTotalDistance = totalDistance;
                    maxIndex = index;
                }
            }

            return maxIndex;
        }

        /// <summary>
        /// Stage 1 records the failing steps for each bit offset. Stage 2 chooses a delay per
        /// offset and pulls the choices to one end when they straddle the wrap point. Stage 3
        /// writes the per-offset delays and their average.
        /// </summary>
        private void TuneDataSdr200()
        {
            uint argument;

            var tuningBadIndices = new List<int>[]
            {
                new List<int>(),
                new List<int>(),
                new List<int>(),
                new List<int>(),
                new List<int>(),
                new List<int>(),
                new List<int>(),
                new List<int>(),
            };

            var buffer = new byte[512];

            // Stage 1
            for (int i = 0; i < 64; i++)
            {
                // Steps 0..31 and 32..63 reuse the same 0..31 field value j, and the upper half is
                // marked by bit 17. For i of 40, j is 8 and the argument is (8 << 10) | 0xFF |
                // 0x20000 = 0x220FF.
                int j = (i < 32) ? i : (i - 32);
                
                argument = (uint)((j << 10) | 0xFF);
                if (i > 31)
                    argument |= (1 << 17);
                _api.SetTuningValue(argument);

                _api.SendCommand(SdCommand.SendTuningBlock, SdResponseType.R1, false);
                _api.ReadPageWithFifoNoCrc(ref buffer, false);


                for (int byteIndex = 0; byteIndex < 64; byteIndex++)
                {
                    // Check each bit
                    for (int offset = 0; offset < 8; offset++)
                    {
                        // found failing bit, next...
                        if ((buffer[byteIndex] & (1 << offset)) != (TuningBlock[byteIndex] & (1 << offset)))
                        {
                            // Each step is recorded at most once per offset. After the first new
                            // record in a byte, the remaining offsets of that byte are skipped for
                            // this step.
                            if (tuningBadIndices[offset].Contains(i) == false)
                            {
                                tuningBadIndices[offset].Add(i);
                                break;
                            }
                        }
                    }
                }
            }

            int[] tuningDelays = new int[8];
            int numLow = 0;
            int numHigh = 0;

            // Stage 2
            for (int offset = 0; offset < 8; offset++)
            {
                tuningDelays[offset] = MaxDistanceFromBadIndices(tuningBadIndices[offset]);

                if (tuningDelays[offset] < 16)
                    numLow++;

                if (tuningDelays[offset] > 48)
                    numHigh++;
            }

            // Having both near-0 and near-63 delays means the choices straddle the ring's wrap.
            // They are moved to 63 if more were high, otherwise to 0; a tie goes to 0. Delays 2,
            // 3, 60, 61 and 62 give 2 low and 3 high, so 2 and 3 become 63.
            if ((numLow != 0) && (numHigh != 0))
            {
                int targetDelay = 0;
                if (numHigh > numLow)
                    targetDelay = 63;

                // Only delays on the far side of 32 from the target are moved; a delay of exactly
                // 32 stays as it is.
                for (int offset = 0; offset < 8; offset++)
                {
                    if ((tuningDelays[offset] < 32) && (targetDelay > 32))
                        tuningDelays[offset] = targetDelay;
                    if ((tuningDelays[offset] > 32) && (targetDelay < 32))
                        tuningDelays[offset] = targetDelay;
                }
            }

            // Stage 3
            // phase 3.1 - select individual delay values
            for (int offset = 0; offset < 8; offset++)
            {
                // Each delay is split back into the bit-17 half flag and a 0..31 value, plus a
                // one-hot bit for the offset. Delay 40 on offset 3 gives 0x20000 | (8 << 10) | 0x8
                // = 0x22008.
                int tuningDelay = tuningDelays[offset];
                argument = 0;
                if (tuningDelay > 31)
                {
                    tuningDelay -= 32;
                    argument = (1 << 17);
                }
                argument |= (uint)(tuningDelay << 10) | (uint)(1 << offset);
                _api.SetTuningValue(argument);
            }

            // phase 3.2 - select and propagate common delay value
            int averageDelay = tuningDelays.Sum() / 8;
            // The common delay is the truncated mean of the eight delays. It is encoded the same
            // way, but with bit 8 set instead of an offset bit; an average of 20 gives (20 << 10)
            // | 0x100 = 0x5100.
            argument = 0;
            if (averageDelay > 31)
            {
                averageDelay -= 32;
                argument = (1 << 17);
            }
            argument |= (uint)((averageDelay << 10) | (1 << 8));
            _api.SetTuningValue(argument);
        }

        #endregion

        #region Implementation of IOperation

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "Initialize - Bus Speed Change"; } }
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
