/*
 * Applies the user's status and configuration register values to the device as one step of a job.
 * Program reads the device configuration register, merges some of its current bits into the user's
 * value, writes status and configuration together, then reads both back to compare. Verify only
 * compares, and Read copies three device registers into the settings. After any job, the shared
 * helper recomputes page size and sector layout from whatever register values the settings now
 * hold. The helper must already be initialised before Run, because SetSectorSetup works on its own
 * settings.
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
    /// <summary>
    /// Writes the user's status and configuration registers after the region steps, and checks them
    /// on Program and Verify jobs. Read copies the device values into the settings instead.
    /// </summary>
    [Serializable]
    public class AlgoS25FL127SPostRegionStatusAndConfig : IRun, IOperation
    {
        #region Private Members

        /// <summary>
        /// A static logger, so one instance is shared by every object of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// This value and the next are the bits treated as already programmed on the chip. Only
        /// Validate reads them.
        /// </summary>
        private byte _statusRegisterDefault;
        private byte _configRegisterDefault;
        private AlgoS25FL127SData _dataHelper;
        private IAlgoApi _api;
        private AlgoS25FL127SAlgorithmSettings _parms;

        #endregion Private Members

        #region Properties

        public bool Optional => true;

        public string Name => "Device Register Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// With the default of 0x00 for both registers, no bit is required, so both
        /// already-programmed checks in Validate always pass. The step starts enabled.
        /// </summary>
        public AlgoS25FL127SPostRegionStatusAndConfig(IAlgoApi api, AlgoS25FL127SAlgorithmSettings algoParameter, AlgoS25FL127SData dataHelper, byte defaultStatusReg = 0x00, byte defaultConfigReg = 0x00)
        {
            _api = api;
            _parms = algoParameter;
            _dataHelper = dataHelper;
            _statusRegisterDefault = defaultStatusReg;
            _configRegisterDefault = defaultConfigReg;
            Enabled = true;
        }

        #endregion Constructors

        #region Functions

        public void Run()
        {
            // Job operations other than these three touch no register, but they still reach the
            // sector recalculation below.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program: // Program
                    {
                        // Per the labels logged in VerifyRegister, command 0x35 reads the
                        // configuration register. Its current device value supplies the bits kept
                        // in the merge below.
                        apiResponseDetails details = _api.ReadSpecialData(0x35, 1, 10, 0);
                        // & binds tighter than |, so this is ConfigReg1 | (device & 0x2C). Any
                        // one-time bit already set on the chip is kept in the value written.
                        byte configRegVal = (byte)(_parms.Ref.ConfigReg1 | details.ResponseData[0] & 0x2c);

                        SQspiCommandParameters cmdParam = new SQspiCommandParameters("Write Status and Configuration Register", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFC, 0x00, 0xBF);
                        // Two-byte write with the status register in the high byte. Status
                        // register 2 is not written by this step.
                        spiApiResponse response = _api.WriteRegister(cmdParam, (uint)(_parms.Ref.StatusReg << 8) + configRegVal, 2);

                        // A failed write throws here, so no readback is attempted.
                        if (response.Fail)
                            throw new ViperException(ErrorCodes.ApiFpgaProgramCommandFailure,
                                $" Failed to write Registers - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                        // Program reads back right after writing, so a write that reports success
                        // but leaves other values on the device still fails the job.
                        VerifyRegister();
                        break;
                    }
                case JobOperation.Verify: //Verify
                    {
                        VerifyRegister();
                        break;
                    }
                case JobOperation.Read:
                    {
                        // Command 0x05 reads status register 1, as the log label shows.
                        apiResponseDetails details = _api.ReadSpecialData(0x05, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ",details.ResponseData));
                        // Read overwrites the user's register settings with the values read from
                        // the device.
                        _parms.Ref.StatusReg = details.ResponseData[0];

                        details = _api.ReadSpecialData(0x35, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Configuration Register: ", details.ResponseData));
                        _parms.Ref.ConfigReg1 = details.ResponseData[0];

                        // Status register 2 is read here but never written by Program or compared
                        // by Verify. It feeds the page-size and uniform-sector choice in
                        // SetSectorSetup.
                        details = _api.ReadSpecialData(0x07, 1, 10, 0);
                        Logger.Info(_api.CreateStringFromBuffer("Read - Status Register 2: ", details.ResponseData));
                        _parms.Ref.StatusReg2 = details.ResponseData[0];
                        break;
                    }
            }

            // After Read this uses the device values just stored. After Program or Verify it uses
            // the user's values, so the page size and sector layout seen by later steps follow the
            // registers.
            _dataHelper.SetSectorSetup();

        }

        /// <summary>
        /// Compares whole bytes exactly, status register first. A status mismatch throws before the
        /// configuration register is read.
        /// </summary>
        private void VerifyRegister()
        {
            apiResponseDetails details = _api.ReadSpecialData(0x05, 1, 10, 0);
            Logger.Info(_api.CreateStringFromBuffer("Status Register value from device: ", details.ResponseData));
            if (_parms.Ref.StatusReg != details.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.PvrValidationFail, string.Format(
                    "Status Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.StatusReg,
                    details.ResponseData[0]));
            }
            details = _api.ReadSpecialData(0x35, 1, 10, 0);
            Logger.Info(_api.CreateStringFromBuffer("Configuration Register value from device: ", details.ResponseData));
            // The comparison uses the user's ConfigReg1 as set, not the merged byte that Program
            // wrote.
            if (_parms.Ref.ConfigReg1 != details.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.PvrValidationFail, string.Format(
                    "Configuration Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ",
                    _parms.Ref.ConfigReg1, details.ResponseData[0]));
            }
        }
        /// <summary>
        /// Every check runs even after an earlier one fails, so several errors can be added in one
        /// call. The return value is true when at least one error was added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorFound = false;

            // The user's value may only use bits inside the usable mask. For example, value 0x84
            // with mask 0x7C gives 0xFC, which is not equal to 0x7C, so it is rejected.
            if ((_parms.Ref.StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register - Value:0x{_parms.Ref.StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                errorFound = true;
            }

            // Bits already programmed on the chip (the defaults passed in) must stay set in the
            // user's value, since they cannot be cleared.
            if ((_parms.Ref.StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register - Value:0x{_parms.Ref.StatusReg:X2} - Already programmed bits:0x{_statusRegisterDefault:X2} "));
                errorFound = true;
            }

            // Status register 2 gets only the usable-mask check. No already-programmed check
            // applies to it.
            if ((_parms.Ref.StatusReg2 | _parms.StatusRegister2Mask) != _parms.StatusRegister2Mask)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register 2 - Value:0x{_parms.Ref.StatusReg2:X2} - Usable bit Mask:0x{_parms.StatusRegister2Mask:X2} "));
                errorFound = true;
            }

            if ((_parms.Ref.ConfigReg1 | _parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
            {
                errors.Add(new DriverValidationError(201,
                    $"Invalid value in Configuration Register - Value:0x{_parms.Ref.ConfigReg1:X2} - Usable bit Mask:0x{_parms.ConfigurationRegisterMask:X2} "));
                errorFound = true;
            }

            // For example, with default 0x04, a user value of 0x08 gives 0x08 & 0x04 = 0x00, which
            // is not equal to 0x04, so it is rejected.
            if ((_parms.Ref.ConfigReg1 & _configRegisterDefault) != _configRegisterDefault)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Configuration Register - Value:0x{_parms.Ref.ConfigReg1:X2} - Already programmed bits:0x{_configRegisterDefault:X2} "));
                errorFound = true;
            }

            // When CR1 bit 3 (0x08) is set, SR1 bits 4..2 (0x1C) must all be set too.
            if (((_parms.Ref.ConfigReg1 & 0x08) == 0x08) && ((_parms.Ref.StatusReg & 0x1C) != 0x1C))
            {
                errors.Add(new DriverValidationError(201,
                    $"Invalid value in Status Register 1 - BP_NV bit (CR1[3]) has been set, BP bits (SR1[4:2]) must also be set - Configuration Register 1 Value:0x{_parms.Ref.ConfigReg1:X2}, Status Register 1 Value:0x{_parms.Ref.StatusReg:X2} "));
                errorFound = true;
            }
            // Callers see false only when every check above passed.
            return errorFound;
        }

        /// <summary>
        /// Adds no errors and reports that no error was found.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// This method and the three after it return null whatever the input.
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
        
        #endregion Functions
    }
}
