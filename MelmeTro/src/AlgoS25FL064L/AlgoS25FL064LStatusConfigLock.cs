/*
 * Writes configuration register 1 with the UserSRP1 byte, which the register setup step's Validate
 * stored in Ref, then reads it back and compares the two under configuration mask 0. Run does
 * nothing when bit 0 of UserSRP1 is clear, and does nothing in a Verify job either. So only a
 * Program job with that bit set touches the device.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable()]
    public class AlgoS25FL064LStatusConfigLock : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;
        #region Implementation of IRun
        public bool Optional => true;
        public string Name => "SRP1 Lock";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }
        #endregion


        public AlgoS25FL064LStatusConfigLock(IAlgoFpgaV04 api, AlgoS25FL064LAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            Enabled = true;
        }


        #region IRun Members
        public void Run()
        {
            // For example, UserSRP1 0x02 logs and returns here, while 0x03 continues on to the
            // write.
            if ((_parms.Ref.UserSRP1 & 0x01) != 0x01)
            {
                Logger.Info("Skip Operation, SRP1 not enabled");
                return;
            }

            // Job operations other than Program and Verify fall through with no action.
            switch(_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        SQspiCommandParameters wCmd = new SQspiCommandParameters("Write Configuration Register 1", 0x71, 1, 1, 0x1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                        // Sends the whole UserSRP1 byte with bit 0 included, whereas the register
                        // setup step wrote it with bit 0 cleared. A failed response throws
                        // ProgrammingError.
                        spiApiResponse response = _api.WriteCmdFifoData(wCmd, 0x02, new byte[] { _parms.Ref.UserSRP1 }, true, true);
                        if (response.Fail)
                            throw new ViperException(ErrorCodes.ProgrammingError,
                                $" Failed to Write Configuration Register 1 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                        SQspiCommandParameters rCmd = new SQspiCommandParameters("Read Configuration Register 1", 0x35, 1, 0, 1, 0, 0, 0);
                        // Here a failed read response is checked and throws ReadFail before
                        // config1 is used.
                        if (_api.ReadDataFifo(rCmd, 0x02, 1, 1, out byte[] config1).Fail)
                            throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Configuration Register 1");
                        // Compares only the bits in configuration mask 0, the same masked
                        // comparison the register setup step uses for register 1.
                        if ((_parms.Ref.UserSRP1 & _parms.ConfigurationRegMask[0]) != (config1[0] & _parms.ConfigurationRegMask[0]))
                            throw new ViperException(ErrorCodes.VerifyError,
                                $"Verify Error: Configuration Register 1 - " +
                                $"Bit:[7-0] - Expected:0x{_parms.Ref.UserSRP1 & _parms.ConfigurationRegMask[0]:X2} - " +
                                $"Actual:0x{config1[0] & _parms.ConfigurationRegMask[0]:X2} ");

                        break;
                    }
                case JobOperation.Verify:
                    // SRP1 is an OTP bit that need to be locked, cannot be done during VERIFY
                    break;
            }
        }
        #endregion

        #region IOperation Members
        /// <summary>
        /// Has nothing to validate, so it adds no errors and returns false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion


        /// <summary>
        /// These data and string hooks do nothing and return null.
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
