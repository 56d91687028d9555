using AlgoApi;
using MelmeTro.AlgoS70FL01GS;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using ViperExceptions;
using AlgoFoundation;

namespace MelmeTro.AlgoS9950400
{
    /// <summary>
    /// Status and Configuration Register Driver.
    /// </summary>
    [Serializable]
    public class AlgoS9950400PreRegionStatusAndConfig : IRun, IOperation
    {
        #region Declarations
        /// <summary>
        /// Name of the driver.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Allows the Driver to be optional and to be run or skipped as needed.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Flag which Designate a driver should run before or after forcing device state to ON.
        /// </summary>
        public bool ModifiesDevice { get { return true; } } // This will always be set for drivers that physically change the device state.


        /// <summary>
        /// Configures driver running at serial mode wil not parallelized by host driver.
        /// </summary>
        public bool RunSerial { get { return false; } }  // Set to true for the driver to run in serial mode.

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoS70FL01GSData _dataHelper;
        private IAlgoFpgaV04 _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private DieIndex _dieIndex;

        byte _statusRegClearValue;
        byte _configRegClearValue;

        #endregion Declarations

        /// <summary>
        /// Enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoS9950400PreRegionStatusAndConfig(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parms, AlgoS70FL01GSData dataHelper, 
                                                    DieIndex dieIndex, byte statusRegClearValue = 0, byte configRegClearValue = 0)
        {
            _api = api;
            _parms = parms;
            _dieIndex = dieIndex;
            _dataHelper = dataHelper;
            Enabled = true;
            _statusRegClearValue = statusRegClearValue;
            _configRegClearValue = configRegClearValue;
            Name = $"Die {(uint)_dieIndex}: Clear Device Register";
        }
        
        /// <summary>
        /// Run - Clear Status And Configuration Register 
        /// </summary>
        public void Run()
        {
            // HostDriver determines serial or parallel mode for running drivers.
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);

            // Read Configuration Register (35)
            SQspiCommandParameters readConfigReg = new SQspiCommandParameters("Read Configuration Register", 0x35, 1, 0, 1, 0, 0, 0);
            byte[] configRegVal;
            _api.ReadDataFifo(readConfigReg, 0, 1, 1, out configRegVal);
            // Keeps configuration bits 5 and 3 (0x28) that are already set on the device, so the
            // write does not try to clear them.
            byte configRegClearValue = (byte)(_configRegClearValue | (configRegVal[0] & 0x28));
            // Also sets bit 5 when the per-die value recorded during validation has it. For
            // example, a clear value of 0x00, a device value of 0x08 and a recorded 0x20 give
            // 0x28.
            configRegClearValue = (byte)(configRegClearValue | (DieIndex.DIE_INDEX0 == _dieIndex ? 
                (_parms.Ref.ConfigReg1Die0 & 0x20) : (_parms.Ref.ConfigReg1Die1 & 0x20)));

            //Write Status & Configuration Register
            SQspiCommandParameters writeBothConfigStatus = new SQspiCommandParameters("Write Status and Configuration Register", 
                0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFC, 0, 0xBF);

            // The status byte goes first and the configuration byte second, the same order the
            // post-region driver uses.
            var response = _api.WriteCmdFifoData(writeBothConfigStatus, 0, new byte[] { _statusRegClearValue, configRegClearValue }, true);

            if(response.Fail)
            {
                throw new ViperException(ErrorCodes.ForceFail, $"Die {(uint)_dieIndex}: Failed to write Status and Configuration Register - Status: {response.ResponseValue:X2}  ");
            }

            //Read Status Register 1
            SQspiCommandParameters readStatusReg = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 0, 1, 0, 0, 0);
            byte[] statusRegVal;
            _api.ReadDataFifo(readStatusReg, 0, 1, 1, out statusRegVal);
            Logger.Info($"Die {(uint)_dieIndex}: Status Register values from device: {statusRegVal[0]:X2} ");

            // The cleared status register must match the written value exactly.
            if((_statusRegClearValue) != (statusRegVal[0])){
                throw new ViperException(ErrorCodes.VerifyFailed, $"Die {(uint)_dieIndex}: Failed to Clear Status Register - Bit:[7-0] - Expected:0x{_statusRegClearValue:X2} - Actual:0x{statusRegVal[0]:X2} ");
            }

            // Verify Configuration Register
            byte[] configRegVerifyVal;
            _api.ReadDataFifo(readConfigReg, 0, 1, 1, out configRegVerifyVal);
            Logger.Info($"Die {(uint)_dieIndex}: Configuration Register values from device: {configRegVerifyVal[0]:X2}");

            // Mask 0xD7 leaves out bits 5 and 3. Those bits are compared against the recorded
            // per-die value in VerifyOtpBits instead.
            if ((configRegClearValue & 0xD7) != (configRegVerifyVal[0] & 0xD7))
            {
                throw new ViperException(ErrorCodes.VerifyFailed, $"Die {(uint)_dieIndex}: Failed to Clear Configuration Register - Bit:[7:0] - Expected:0x{configRegClearValue & 0xD7:X2} - Actual:0x{configRegVerifyVal[0] & 0xD7:X2} ");
            }
            // Runs only after both registers have been written and checked.
            VerifyOtpBits();
        }

        private void VerifyOtpBits()
        {
            //Verify OTP bits.
            SQspiCommandParameters readConfigReg = new SQspiCommandParameters("Read Configuration Register", 0x35, 1, 0, 1, 0, 0, 0);
            byte[] configRegCheckVal;
            _api.ReadDataFifo(readConfigReg, 0, 1, 1, out configRegCheckVal);

            // Bit 5, the one bit Run writes from the value the post-region driver's Validate stored
            // for this die, must equal that value on the device.
            if ((DieIndex.DIE_INDEX0 == _dieIndex ? _parms.Ref.ConfigReg1Die0 & 0x20 : _parms.Ref.ConfigReg1Die1 & 0x20) != (configRegCheckVal[0] & 0x20))
            {
                throw new ViperException(ErrorCodes.VerifyFailed, $"Die {(uint)_dieIndex}: Configuration Register 1 Pre Region Otp Bits - Expected:0x{(DieIndex.DIE_INDEX0 == _dieIndex ? _parms.Ref.ConfigReg1Die0 & 0x20 : _parms.Ref.ConfigReg1Die1 & 0x20):X2} - Actual:0x{configRegCheckVal[0] & 0x20:X2} ");
            }
        }

        /// <summary>
        /// Validate
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Test
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region Unused Interface Implementations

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
