/*
 * Programs, verifies or reads one die's status register and configuration register 1, chosen by
 * the job operation in the shared algorithm settings. Run first selects the die's chip select.
 * Program then reads the configuration register, writes both registers in one command and calls
 * VerifyRegister. Verify only calls VerifyRegister, and Read copies both device values into
 * StatusReg and ConfigReg. After the switch, Run has the data helper set up sectors for the die.
 * Validate checks the configured values against the settings' masks and the constructor defaults,
 * and records ConfigReg per die in the settings' Ref object.
 */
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
    public class AlgoS9950400PostRegionStatusAndConfig : IRun, IOperation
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

        /// <summary>
        /// Shared by every instance of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Bits that Validate requires to be set in StatusReg; the default of 0 requires none,
        /// since (x &amp; 0) is always 0.
        /// </summary>
        private byte _statusRegisterDefault;
        private byte _configRegisterDefault;

        /// <summary>
        /// Used only for the sector setup call at the end of Run.
        /// </summary>
        private AlgoS70FL01GSData _dataHelper;
        private IAlgoFpgaV04 _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private DieIndex _dieIndex;

        #endregion Declarations

        /// <summary>
        /// Enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Program writes this byte unchanged, and VerifyRegister then demands an exact match on
        /// the device; Read overwrites it with the device value.
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", access: ConfigurationAccess.ReadWrite,
                       note: "See Notes for more info... ", presentation: ConfigurationPresentation.Binary)]
        public byte StatusReg { get; set; }

        /// <summary>
        /// Read overwrites this with the device value, and Validate stores it per die in the
        /// settings.
        /// </summary>
        [Configurable("Configuration Register 1 (Bit: 7-0)", access: ConfigurationAccess.ReadWrite,
                       note: "See Notes for more info... ", presentation: ConfigurationPresentation.Binary)]
        public byte ConfigReg { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoS9950400PostRegionStatusAndConfig(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings algoParameter, DieIndex dieIndex, AlgoS70FL01GSData dataHelper, byte defaultStatusReg = 0, byte defaultConfigReg = 0)
        {
            _api = api;
            _parms = algoParameter;
            _dataHelper = dataHelper;
            _statusRegisterDefault = defaultStatusReg;
            _configRegisterDefault = defaultConfigReg;
            _dieIndex = dieIndex;
            Name = $"Die {(uint)_dieIndex}: Device Register Setup";
            Enabled = true;
        }
        
        /// <summary>
        /// Run - reads or writes status and configuration using BOP fields.
        /// </summary>
        public void Run()
        {
            // HostDriver determines serial or parallel mode for running drivers.
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);

            // Only Program, Verify and Read touch the registers; any other operation goes straight
            // to the sector setup below.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // Opcode 0x01 takes two data bytes, status first and configuration second, as
                    // built at the write call.
                    SQspiCommandParameters writeBothConfigStatus = new SQspiCommandParameters("Write Registers", 
                        0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                    SQspiCommandParameters readConfigReg = new SQspiCommandParameters("Read Configuration Register", 
                        0x35, 1, 0, 1, 0, 0, 0);

                    byte[] configRegVal;
                    // The current configuration byte is read before the write so that its bits 3
                    // to 5 can be carried into the written value.
                    _api.ReadDataFifo(readConfigReg, 0, 1, 1, out configRegVal);

                    // Bits in mask 0x38 that are already set on the device stay set; for example,
                    // ConfigReg 0x02 with device value 0x28 writes 0x2A. Device bits outside 0x38
                    // come only from ConfigReg.
                    var response = _api.WriteCmdFifoData(writeBothConfigStatus, 0, new byte[] 
                        { StatusReg, (byte)(ConfigReg | (configRegVal[0] & 0x38)) }, true);

                    // A failed write throws ForceFail before any verification is done.
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.ForceFail, $"Die {(uint)_dieIndex}: Failed to write Status Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                    }

                    VerifyRegister();

                    break;
                case JobOperation.Verify:
                    VerifyRegister();
                    break;
                case JobOperation.Read:
                    //Read Status Register 1
                    SQspiCommandParameters readStatusReg = new SQspiCommandParameters("Read Status Register 1", 
                        0x05, 1, 0, 1, 0, 0, 0);

                    byte[] statusVal;
                    _api.ReadDataFifo(readStatusReg, 0, 1, 1, out statusVal);
                    Logger.Info($"Die {(uint)_dieIndex}: Read - Status Register: {statusVal[0]:X2} ");
                    // Storing the device values in the configurable properties lets a later
                    // Validate or Program work from what was read.
                    StatusReg = statusVal[0];

                    // Read Configuration Register
                    readConfigReg = new SQspiCommandParameters("Read Configuration Register", 0x35, 1, 0, 1, 0, 0, 0);
                    byte[] configVal;
                    _api.ReadDataFifo(readConfigReg, 0, 1, 1, out configVal);
                    Logger.Info($"Die {(uint)_dieIndex}: Read - Configuration Register: {configVal[0]:X2}");
                    ConfigReg = configVal[0];
                    break;
            }

            // Reached after every operation that did not throw, including operations the switch
            // ignores.
            _dataHelper.SetSectorSetup(_dieIndex);
        }

        private void VerifyRegister()
        {
            SQspiCommandParameters readStatusReg = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 0, 1, 0, 0, 0);
            byte[] statusRegVal;
            _api.ReadDataFifo(readStatusReg, 0, 1, 1, out statusRegVal);
            Logger.Info($"Die {(uint)_dieIndex}: Status Register values from device: {statusRegVal[0]:X2} ");

            // The status comparison is exact over all eight bits, so any differing bit throws
            // VerifyFailed.
            if ((StatusReg) != (statusRegVal[0]))
            {
                throw new ViperException(ErrorCodes.VerifyFailed, $"Die {(uint)_dieIndex}: Status Register - Bit:[7-0] - Expected:0x{StatusReg:X2} - Actual:0x{statusRegVal[0]:X2} ");
            }

            // Read Configuration Register (35)
            SQspiCommandParameters readConfigReg = new SQspiCommandParameters("Read Configuration Register", 0x35, 1, 0, 1, 0, 0, 0);
            byte[] configRegVal;
            _api.ReadDataFifo(readConfigReg, 0, 1, 1, out configRegVal);
            Logger.Info($"Die {(uint)_dieIndex}: Configuration Register values from device: {configRegVal[0]:X2}");

            // The comparison uses all eight bits; ConfigurationRegisterMask is applied only to the
            // values shown in the message.
            if ((ConfigReg) != (configRegVal[0]))
            {
                throw new ViperException(ErrorCodes.VerifyFailed, $"Die {(uint)_dieIndex}: Configuration Register - Bit:[7-0] - Expected:0x{ConfigReg & _parms.ConfigurationRegisterMask:X2} - Actual:0x{configRegVal[0] & _parms.ConfigurationRegisterMask:X2} ");
            }
        }

        /// <summary>
        /// Validate
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Every check runs even after one fails, so all problems are added to errors; a return
            // of true means invalid.
            bool validationInvalid = false;

            // Rejects bits outside the usable mask. With mask 0x9C, StatusReg 0x01 gives 0x9D,
            // which is not 0x9C, so it fails.
            if ((StatusReg | _parms.StatusRegisterMask) != (_parms.StatusRegisterMask))
            {
                errors.Add(new DriverValidationError(200, $"Die {(uint)_dieIndex}: Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                validationInvalid = true;
            }

            // Each bit set in the constructor default must also be set in StatusReg; a default of
            // 0x04 with StatusReg 0x00 fails.
            if ((StatusReg & _statusRegisterDefault) != (_statusRegisterDefault))
            {
                errors.Add(new DriverValidationError(200, $"Die {(uint)_dieIndex}: Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_statusRegisterDefault:X2} "));
                validationInvalid = true;
            }

            if ((ConfigReg | _parms.ConfigurationRegisterMask) != (_parms.ConfigurationRegisterMask))
            {
                errors.Add(new DriverValidationError(201, $"Die {(uint)_dieIndex}: Invalid value in Configuration Register - Value:0x{ConfigReg:X2} - Usable bit Mask:0x{_parms.ConfigurationRegisterMask:X2} "));
                validationInvalid = true;
            }

            if ((ConfigReg & _configRegisterDefault) != (_configRegisterDefault))
            {
                errors.Add(new DriverValidationError(200, $"Die {(uint)_dieIndex}: Invalid value in Configuration Register - Value:0x{ConfigReg:X2} - Already programmed bits:0x{_configRegisterDefault:X2} "));
                validationInvalid = true;
            }

            // When ConfigReg bit 3 (8) is set and bit 4 (16) is clear, StatusReg bits 4 to 2 (28)
            // must all be set. For example, ConfigReg 0x08 with StatusReg 0x0C fails, since 0x0C &
            // 28 is 12.
            if(((ConfigReg & 8) == 8) && ((StatusReg & 28) != 28) && ((ConfigReg & 16) != 16))
            {
                errors.Add(new DriverValidationError(201, $"Die {(uint)_dieIndex}: Invalid value in Status Register 1 - BP_NV bit (CR1[3]) has been set, BP bits (SR1[4:2]) must also be set - Configuration Register 1 Value:0x{ConfigReg:X2}, Status Register 1 Value:0x{StatusReg:X2} "));
                validationInvalid = true;
            }

            // Stored whether or not the checks passed. AlgoS9950400PreRegionStatusAndConfig reads
            // bit 5 of this per-die value when it writes and checks the configuration register.
            if(_dieIndex == DieIndex.DIE_INDEX0)
            {
                _parms.Ref.ConfigReg1Die0 = ConfigReg;
            }
            else
            {
                _parms.Ref.ConfigReg1Die1 = ConfigReg;
            }

            return validationInvalid;
        }

        /// <summary>
        /// Test
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Runs no test and reports no errors.
            return false;
        }

        #region Unused Interface Implementations

        /// <summary>
        /// These members only satisfy the interface and always return null.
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
        #endregion
    }
}
