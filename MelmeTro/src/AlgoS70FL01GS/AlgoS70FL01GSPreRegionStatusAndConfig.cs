/*
 * Brings one die's status register and configuration register 1 to set clear values, keeping the
 * configuration bits that the mask marks as one-time. Run first rejects a device whose masked bits
 * are set where the reference value has them clear. It then writes the status clear value, plus a
 * configuration value built from the clear value, the masked bits already on the device and
 * reference bit 5. It reads both registers back and checks bit 5 again in VerifyOtpBits. Only
 * after every check passes does it ask the data helper to set the die's sector setup.
 */
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;

namespace MelmeTro.AlgoS70FL01GS
{
    [Serializable]
    public class AlgoS70FL01GSPreRegionStatusAndConfig : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoS70FL01GSData _dataHelper;
        private IAlgoApi _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private DieIndex _dieIndex;
        /// <summary>
        /// Chooses which configuration register 1 bits count as one-time bits: they are checked
        /// against the reference and carried into the written value.
        /// </summary>
        private byte _configRegisterOtpMask;
        private byte _statusRegClearValue;
        private byte _configRegClearValue;

        public bool Optional { get { return true; } }

        public string Name { get; set; }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }


        /// <summary>
        /// Both clear values default to 0x00, and Enabled starts true.
        /// </summary>
        public AlgoS70FL01GSPreRegionStatusAndConfig(IAlgoApi api, AlgoS70FL01GSAlgorithmSettings parms,
                                                        AlgoS70FL01GSData dataHelper, DieIndex dieIndex,
                                                        byte otpMask, byte statusRegClearValue = 0x00, byte configRegClearValue = 0x00)
        {
            _api = api;
            _parms = parms;
            _dieIndex = dieIndex;
            _dataHelper = dataHelper;

            Enabled = true;
            _configRegisterOtpMask = otpMask;

            _statusRegClearValue = statusRegClearValue;
            _configRegClearValue = configRegClearValue;

            Name = "Die " + (uint)_dieIndex + ": Clear Device Register";
        }

        public void Run()
        {
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);

            SQspiCommandParameters writeStatusRegCommand = new SQspiCommandParameters("Write Status and Configuration Register",
                    0x01, 1, 1, 1,
                    0, 0, 0,
                    5, 6,
                    252, 0, 0xBF);
                                                               

            // Read before writing so the masked bits already set on the device are known.
            apiResponseDetails rsp = _api.ReadSpecialData((byte)S25X1XSMemoryDevice.RegisterReadCommand.Configuration1, 1);

            var configurationRegister1Value = (_dieIndex == DieIndex.DIE_INDEX0) ? _parms.Ref.ConfigReg1Die0 : _parms.Ref.ConfigReg1Die1;

            // Keeps only the mask bits that the device reports as set.
            var otpStatus = (byte)(rsp.ResponseData[0] & _configRegisterOtpMask);

            // Bits 5, 4, 3 and 2 are checked in that order, and only the first one that is set on
            // the device but clear in the reference is reported. The > compare is true only for
            // that 1-versus-0 case.
            if ((_configRegisterOtpMask & 0b0010_0000) != 0 && ((otpStatus & 0b0010_0000) > (configurationRegister1Value & 0b0010_0000)))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.BlankCheckFailed,
                         $"Die {(uint)_dieIndex}: Config Register Bit 5 is already set to 1 - Value from Chip: 0x{rsp.ResponseData[0]:X2}  ");
            }
            else if ((_configRegisterOtpMask & 0b0001_0000) != 0 && ((otpStatus & 0b0001_0000) > (configurationRegister1Value & 0b0001_0000)))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.BlankCheckFailed,
                         $"Die {(uint)_dieIndex}: Config Register Bit 4 is already set to 1 - Value from Chip: 0x{rsp.ResponseData[0]:X2}  ");
            }
            else if ((_configRegisterOtpMask & 0b0000_1000) != 0 && ((otpStatus & 0b0000_1000) > (configurationRegister1Value & 0b0000_1000)))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.BlankCheckFailed,
                         $"Die {(uint)_dieIndex}: Config Register Bit 3 is already set to 1 - Value from Chip: 0x{rsp.ResponseData[0]:X2}  ");
            }
            else if ((_configRegisterOtpMask & 0b0000_0100) != 0 && ((otpStatus & 0b0000_0100) > (configurationRegister1Value & 0b0000_0100)))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.BlankCheckFailed,
                         $"Die {(uint)_dieIndex}: Config Register Bit 2 is already set to 1 - Value from Chip: 0x{rsp.ResponseData[0]:X2}  ");
            }

            //Bit 5 does not have to be cleared
            var configRegister = (byte)(_configRegClearValue + otpStatus);

            // Set non-cleared bit in current CR1 to 1
            configRegister |= (byte)(configurationRegister1Value & 0b0010_0000);

            // The status clear value goes in the high byte and the configuration value in the low
            // byte of the two bytes written. Example: mask 0x3C, device CR1 0x04, reference 0x24
            // and both clear values 0x00 give otpStatus 0x04 and configRegister 0x04, then 0x24.
            // The value written is 0x0024.
            spiApiResponse writeResponse = _api.WriteRegister(writeStatusRegCommand, (uint)((_statusRegClearValue << 8) + configRegister), 2);

            if (writeResponse.Fail == true)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ProgramOtpFail,
                    $"Die {(uint)_dieIndex}: Failed to write Status and Configuration Register - Status: {writeResponse.ResponseValue:X}  ");
            }

            //Read the Status register
            rsp = _api.ReadSpecialData((byte)S25X1XSMemoryDevice.RegisterReadCommand.StatusRegister, 1);

            Logger.Info(_api.CreateStringFromBuffer($"Die {(uint)_dieIndex}: Status Register value from device: ", rsp.ResponseData));

            // The status register must read back exactly as written.
            if (_statusRegClearValue != rsp.ResponseData[0])
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.VerifyOtpFail,
                    $"Die {(uint)_dieIndex}: Failed to Clear Status Register - Bit:[7-0] - Expected:0x{_statusRegClearValue:X} - Actual:0x{rsp.ResponseData[0]:X} ");
            }

            //Read the Configuration register
            rsp = _api.ReadSpecialData((byte)S25X1XSMemoryDevice.RegisterReadCommand.Configuration1, 1);

            Logger.Info(_api.CreateStringFromBuffer($"Die {(uint)_dieIndex}: Configuration Register value from device: ", rsp.ResponseData));

            // Only bits 7, 6, 4, 1 and 0 (mask 0xD3) are compared here; bits 5, 3 and 2 are not,
            // and bit 5 is checked in VerifyOtpBits.
            if ((configRegister & 0xD3) != (rsp.ResponseData[0] & 0xD3))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.VerifyOtpFail,
                    $"Die {(uint)_dieIndex}: Failed to Clear Configuration Register - Bit:[7:0] - Expected:0x{_configRegClearValue & 0xD3:X} - Actual:0x{rsp.ResponseData[0]& 0xD3:X} ");
            }

            VerifyOtpBits();

            // Reached only when no check above has thrown.
            _dataHelper.SetSectorSetup(_dieIndex);
        }

        /// <summary>
        /// Re-reads configuration register 1 and throws VerifyOtpFail when its bit 5 differs from
        /// the reference value for this die.
        /// </summary>
        private void VerifyOtpBits()
        {
            apiResponseDetails rsp = _api.ReadSpecialData((byte)S25X1XSMemoryDevice.RegisterReadCommand.Configuration1, 1);

            if (((_dieIndex == DieIndex.DIE_INDEX0) ? _parms.Ref.ConfigReg1Die0 & 0x20 : _parms.Ref.ConfigReg1Die1 & 0x20) != (rsp.ResponseData[0] & 0x20))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.VerifyOtpFail,
                    $"Die {(uint)_dieIndex}: Configuration Register 1 Pre Region Otp Bit:[5] - " +
                    $"Expected:0x{((_dieIndex == DieIndex.DIE_INDEX0) ? _parms.Ref.ConfigReg1Die0 & 0x28 : _parms.Ref.ConfigReg1Die1 & 0x28):X} - Actual:0x{rsp.ResponseData[0] & 0x20:X} ");
            }
        }


        /// <summary>
        /// Has nothing to validate and always reports no error.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            //test to run in dry run mode (offline)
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
