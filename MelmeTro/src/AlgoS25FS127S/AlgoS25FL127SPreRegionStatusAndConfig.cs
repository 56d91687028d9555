/*
 * Clears the status register, configuration register and status register 2 before region work,
 * then reads each back and checks it. Run first reads the device's current register values and
 * keeps the device's reserved and OTP bits in the values it writes. It sends three bytes when the
 * advanced-protection register has both bits of 0x06 set and two bytes otherwise, then throws on
 * any read-back mismatch. Both Validate and the end of Run have the data helper refresh its sector
 * setup.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using MelmeTro.AlgoS25FL512S;
using ViperExceptions;


namespace MelmeTro.AlgoS25FS127S
{
    [Serializable]
    public class AlgoS25FL127SPreRegionStatusAndConfig : IRun, IOperation
    {
        #region Private Members

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoS25FL127SData _dataHelper;
        private IAlgoApi _api;
        private AlgoS25FL127SAlgorithmSettings _parms;
        /// <summary>
        /// Values written by Run; the constructor defaults all three to 0x00.
        /// </summary>
        private byte _statusRegClearValue;
        private byte _configRegClearValue;
        private byte _statusReg2ClearValue;

        #endregion Private Members

        #region Properties

        public bool Optional => true;

        public string Name => "Clear Device Register";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        #endregion Properties

        #region Constructors

        public AlgoS25FL127SPreRegionStatusAndConfig(IAlgoApi api, AlgoS25FL127SAlgorithmSettings parms, AlgoS25FL127SData dataHelper, byte statusRegClearValue = 0x00, byte configRegClearValue = 0x00, byte statusReg2ClearValue = 0x00)
        {
            _api = api;
            _parms = parms;
            _dataHelper = dataHelper;
            Enabled = true;

            _statusRegClearValue = statusRegClearValue;
            _configRegClearValue = configRegClearValue;
            _statusReg2ClearValue = statusReg2ClearValue;
        }

        #endregion Constructors

        #region Functions

        public void Run()
        {
            // Register 0x2B is read first because its bits 0x06 decide how many bytes the write
            // below sends.
            apiResponseDetails aspDetails = _api.ReadSpecialData(0x2B, 1, 10, 0);
            Logger.Info("Advanced Sector Protection Register Value - {0:X2}", aspDetails.ResponseData[0]);

            apiResponseDetails details = _api.ReadSpecialData(0x35, 1, 10, 0);
            Logger.Info("   Configuration Register Value - {0:X2}", details.ResponseData[0]);
            //Read and ad reserved bits of the configuration register to clear value.
            byte configRegClearValue = (byte)(_configRegClearValue | (details.ResponseData[0] & 0x2c));
            configRegClearValue = (byte)(configRegClearValue | (_parms.Ref.ConfigReg1 & 0x2c));

            details = _api.ReadSpecialData(0x07, 1, 10, 0);
            Logger.Info("   Status Register 2 Value - {0:X2}", details.ResponseData[0]);
            // Replaces the stored value on every Run with the device's top three bits plus the
            // reference StatusReg2.
            _statusReg2ClearValue = (byte)(details.ResponseData[0] & 0xe0);
            _statusReg2ClearValue = (byte)(_statusReg2ClearValue | _parms.Ref.StatusReg2);


            SQspiCommandParameters cmdParam = new SQspiCommandParameters("Write Status and Configuration Register", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFC, 0x00, 0xBF);
            spiApiResponse response;

            // With both bits set, status, config and status register 2 go out as three bytes, e.g.
            // 0x00, 0x24, 0x60 become 0x002460; otherwise only status and config are sent as
            // 0x0024.
            if ((aspDetails.ResponseData[0] & 0x06) == 0x06) //check for hybrid sector design 0b11 ( Advanced sector protection available and configured)
            {
                response = _api.WriteRegister(cmdParam, ((uint)_statusRegClearValue << 16) + ((uint)configRegClearValue << 8) + _statusReg2ClearValue, 3);
            }
            else
            {
                response = _api.WriteRegister(cmdParam, ((uint)_statusRegClearValue << 8) + configRegClearValue, 2);
            }

            if (response.Fail)
                throw new ViperException(ErrorCodes.ApiFpgaProgramCommandFailure, string.Format(" Failed to write Status and Configuration Registers - Status: {0:X}  ", response.ResponseValue));

            // Each register is read back after the write, and the first mismatch throws
            // PvrValidationFail.
            details = _api.ReadSpecialData(0x05, 1, 10, 0);
            if (_statusRegClearValue != details.ResponseData[0])
                throw new ViperException(ErrorCodes.PvrValidationFail, string.Format("Failed to Clear Status Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _statusRegClearValue, details.ResponseData[0]));

            details = _api.ReadSpecialData(0x35, 1, 10, 0);
            if (configRegClearValue != details.ResponseData[0])
                throw new ViperException(ErrorCodes.PvrValidationFail, string.Format("Failed to Clear Configuration Register - Bit:[7:0] - Expected:0x{0:X} - Actual:0x{1:X} ", configRegClearValue, details.ResponseData[0]));
            
            // Because the written value also carries the device's own 0x2c bits, the full-byte
            // check can pass while this one throws when the device has one of those bits set that
            // the reference lacks.
            if ((_parms.Ref.ConfigReg1 & 0x2c) != (details.ResponseData[0] & 0x2c))
                throw new ViperException(ErrorCodes.PvrValidationFail, string.Format("Configuration Register Otp bits:[5,3,2] - Expected:0x{0:X} - Actual:0x{1:X} ", _parms.Ref.ConfigReg1 & 0x2c, details.ResponseData[0] & 0x2c));

            details = _api.ReadSpecialData(0x07, 1, 10, 0);
            // Compared against the reference value itself, not the value that was written.
            if (_parms.Ref.StatusReg2 != details.ResponseData[0])
                throw new ViperException(ErrorCodes.PvrValidationFail, string.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _parms.Ref.StatusReg2, details.ResponseData[0]));

            // Refreshed only after every check passes, so a throw above leaves the helper's sector
            // setup as Validate set it.
            _dataHelper.SetSectorSetup();

        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Sets the sector setup before any job runs and never reports a validation error.
            _dataHelper.SetSectorSetup();
            return false;
        }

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
        
        #endregion Functions
    }
}
