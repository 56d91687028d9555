/*
 * Sets up the status register and configuration register 1 of one die as a run step whose effect
 * depends on the job operation. Run first selects the die through chip select 2. It then either
 * writes both registers in one command and checks them, only reads them back and compares, or
 * reads them into StatusReg and ConfigReg. In every case it then has the shared data helper
 * rebuild that die's sector layout. Validate checks the requested bytes against the usable masks
 * and the already-set default bits, and stores ConfigReg on the owning algorithm as that die's
 * configuration reference.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS70FL01GS
{
    [Serializable]
    public class AlgoS70FL01GSPostRegionStatusAndConfig : IRun
    {
        /// <summary>
        /// The two default bytes list bits that Validate requires to stay set in the requested
        /// values; with the default of 0, those two checks pass for any value.
        /// </summary>
        public AlgoS70FL01GSPostRegionStatusAndConfig(IAlgoApi api, AlgoS70FL01GSAlgorithmSettings algoParameter, DieIndex dieIndex,
            AlgoS70FL01GSData dataHelper, byte defaultStatusReg = 0, byte defaultConfigReg = 0)
        {
            _api = api;
            _parms = algoParameter;
            _dataHelper = dataHelper;
            _statusRegisterDefault = defaultStatusReg;
            _configRegisterDefault = defaultConfigReg;
            _dieIndex = dieIndex;

            // The die index enters the name as a number, so die 1 gives "Die 1: Device Register
            // Setup".
            Name = $"Die {(uint)_dieIndex}: Device Register Setup";
            Enabled = true;
        }

        //IRun
        public bool Optional => true;
        public string Name { get; set; }
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        //Runtime settings
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWriteAlways, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg { get; set; }
        [Configurable("Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWriteAlways, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte ConfigReg { get; set; }

        public void Run()
        {
            // Passing true sends the commands to die 1 and false to die 0, so this must come
            // before any register access below.
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);
        
            // A job operation with no case here touches no register, but the sector setup at the
            // end still runs.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        // Opcode 0x01 writes two bytes in one command: the configuration byte low
                        // and the status byte high.
                        SQspiCommandParameters writeRegCommand = new SQspiCommandParameters("Write Registers", 0x01, 1, 1, 1, 0, 0, 0, 5, 6,
                            0xFFFFFFFE, 0, 0xFFFFFFFF);
                        // Reads the current configuration register first so bits 0x28 are carried
                        // over from the device rather than taken from ConfigReg.
                        apiResponseDetails readData = _api.ReadSpecialData(0x35, 1, 10, 0);
                        // For example, ConfigReg 0x02, device config 0x20 and StatusReg 0x1C give
                        // 0x1C22.
                        uint writeData = ConfigReg | (uint)(readData.ResponseData[0] & 0x28) | (uint)(StatusReg << 8);
                        // The value is sent as two bytes. A failed write throws before the
                        // read-back, so nothing is verified after a failure.
                        spiApiResponse status = _api.WriteRegister(writeRegCommand, writeData, 2);

                        if (status.Fail)
                            throw new ViperException(ErrorCodes.FpgaFailure, $"Die {(uint)_dieIndex}: Failed to write Status Register - Status:0x{status.ResponseValue:X8} - {status.ResponseString}  ");
                        // Reads both registers back, so a register that did not take the requested
                        // value raises a verify error.
                        VerifyRegister();
                        break;
                    }

                case JobOperation.Verify:
                    {
                        VerifyRegister();
                        break;
                    }

                case JobOperation.Read:
                    {
                        apiResponseDetails data;
                        // Both reads replace the configured properties with what the device holds,
                        // so after a read job StatusReg and ConfigReg show the device state rather
                        // than the settings.
                        data = _api.ReadSpecialData(0x05, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer($"Die {(uint)_dieIndex}: Read - Status Register: ", data.ResponseData));
                        StatusReg = data.ResponseData[0];

                        data = _api.ReadSpecialData(0x35, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer($"Die {(uint)_dieIndex}: Read - Configuration Register: ", data.ResponseData));
                        ConfigReg = data.ResponseData[0];

                        break;
                    }
                    
            }

            // Runs after every operation, including Read, so the sector layout follows the
            // register values now current.
            _dataHelper.SetSectorSetup(_dieIndex);
        }

        private void VerifyRegister()
        {
            // Status is checked before configuration and the first mismatch throws, so
            // configuration register 1 is not read when the status byte differs.
            apiResponseDetails data = _api.ReadSpecialData(0x05, 1, 10, 0);
            Logger.Info(_api.CreateStringFromBuffer($"Die {(uint)_dieIndex}: Status Register values from device: ", data.ResponseData));
            if (StatusReg != data.ResponseData[0])
                throw new ViperException(ErrorCodes.VerifyDataFailure, $"Die {(uint)_dieIndex}: Status Register - Bit:[7-0] - Expected:0x{StatusReg:X2} - Actual:0x{data.ResponseData[0]:X2} ");

            data = _api.ReadSpecialData(0x35, 1, 10, 0);
            Logger.Info(_api.CreateStringFromBuffer($"Die {(uint)_dieIndex}: Configuration Register values from device: ", data.ResponseData));
            // Compares the full byte, although the message shows values masked with
            // ConfigurationRegisterMask.
            if (ConfigReg != data.ResponseData[0])
                throw new ViperException(ErrorCodes.VerifyDataFailure, $"Die {(uint)_dieIndex}: Configuration Register - Bit:[7-0] - Expected:0x{ConfigReg & _parms.ConfigurationRegisterMask:X2} - Actual:0x{data.ResponseData[0] & _parms.ConfigurationRegisterMask:X2} ");
        }
        /// <summary>
        /// Every check runs even after one fails, so all problems are added to errors in one pass.
        /// The return value is true when at least one error was added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorPresent = false;

            // A value must not set bits outside the usable mask. For example, 0x1C passes with
            // mask 0x7C, but 0x80 fails.
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200,
                  $"Die {(uint)_dieIndex}: Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                errorPresent = true;
            }

            // Bits already set in the default value must stay set in the requested value.
            if ((StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
            {
                errors.Add(new DriverValidationError(200,
                 $"Die {(uint)_dieIndex}: Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_statusRegisterDefault:X2} "));
                errorPresent = true;
            }
            // The same usable-bit test is applied to the configuration byte. With mask 0xEA, 0x02
            // passes, while 0x01 gives 0xEB and fails.
            if ((ConfigReg | _parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
            {
                errors.Add(new DriverValidationError(201,
                  $"Die {(uint)_dieIndex}: Invalid value in Configuration Register - Value:0x{ConfigReg:X2} - Usable bit Mask:0x{_parms.ConfigurationRegisterMask:X2} "));
                errorPresent = true;
            }

            // For example, a default of 0x04 with ConfigReg 0x00 fails, since 0x00 & 0x04 is 0x00.
            if ((ConfigReg & _configRegisterDefault) != _configRegisterDefault)
            {
                errors.Add(new DriverValidationError(200,
                 $"Die {(uint)_dieIndex}: Invalid value in Configuration Register - Value:0x{ConfigReg:X2} - Already programmed bits:0x{_configRegisterDefault:X2} "));
                errorPresent = true;
            }

            // When CR1 bit 3 is set, all three BP bits (SR1 bits 4-2, 0x1C) are required.
            if ((ConfigReg & 0x08) == 0x08 && (StatusReg & 0x1C) != 0x1C)
            {
                errors.Add(new DriverValidationError(201,
                               $"Die {(uint)_dieIndex}: Invalid value in Status Register 1 - BP_NV bit (CR1[3]) has been set, BP bits (SR1[4:2]) must also be set - Configuration Register 1 Value:0x{ConfigReg:X2}, Status Register 1 Value:0x{StatusReg:X2} "));
                errorPresent = true;
            }

            // Stored even when validation found errors.
            if (_dieIndex == DieIndex.DIE_INDEX0)
                _parms.Ref.ConfigReg1Die0 = ConfigReg;
            else
                _parms.Ref.ConfigReg1Die1 = ConfigReg;
            return errorPresent;
        }

        /// <summary>
        /// Test makes no checks and returns false, the same result Validate gives when it finds
        /// nothing.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The data and string exchange members below return null, as this step passes no data
        /// through them.
        /// </summary>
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

        /// <summary>
        /// One logger is shared by every instance of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Bits that must stay set in the requested values, checked in Validate.
        /// </summary>
        private byte _statusRegisterDefault;
        private byte _configRegisterDefault;

        /// <summary>
        /// Shared helper whose SetSectorSetup call ends every Run for this die.
        /// </summary>
        private AlgoS70FL01GSData _dataHelper;
        private IAlgoApi _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private DieIndex _dieIndex;
    }

}
