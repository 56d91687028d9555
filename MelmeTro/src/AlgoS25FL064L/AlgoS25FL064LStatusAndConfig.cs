/*
 * Writes the status register and configuration registers 1 to 3 from four configurable bytes in a
 * single command, then checks each one against a read-back under masks from the shared settings.
 * Validate rejects bits outside the masks and stores two values in the settings' Ref:
 * UserQpiEnable from bit 3 of ConfigReg2, and UserSRP1 from ConfigReg1. Run and the SRP1 lock step
 * read both values, so Validate has to run first. Run writes configuration register 1 with bit 0
 * cleared, which leaves that bit to the lock step. In a Verify job nothing is read here; the
 * configured bytes are compared with the values the read-back step stored in Ref earlier.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable()]
    public class AlgoS25FL064LStatusAndConfig : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;
        /// <summary>
        /// Configuration register 1 exactly as Run writes it, which is ConfigReg1 with bit 0
        /// cleared. Program compares its read-back against this value, not against ConfigReg1.
        /// </summary>
        private byte _config1value;

        /// <summary>
        /// Each register property is a single byte, and Validate rejects any bit that is not in the
        /// matching mask from the settings.
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)",
            ConfigurationAccess.Settable,
            "See Notes for more info... ",
            ConfigurationPresentation.Binary)]
        public byte StatusReg { get; set; }

        [Configurable("Configuration Register 1 (Bit: 7-0)",
            ConfigurationAccess.Settable,
            "See Notes for more info... ",
            ConfigurationPresentation.Binary)]
        public byte ConfigReg1 { get; set; }

        [Configurable("Configuration Register 2 (Bit: 7-0)",
            ConfigurationAccess.Settable,
            "See Notes for more info... ",
            ConfigurationPresentation.Binary)]
        public byte ConfigReg2 { get; set; }

        [Configurable("Configuration Register 3 (Bit: 7-0)",
            ConfigurationAccess.Settable,
            "See Notes for more info... ",
            ConfigurationPresentation.Binary)]
        public byte ConfigReg3 { get; set; }

        #region Implementation of IRun
        public bool Optional => true;
        public string Name => "Device Register Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }
        #endregion


        /// <summary>
        /// With these defaults, bit 3 of ConfigReg2 (0x60) is clear, so Validate sets UserQpiEnable
        /// to false and Run skips the QPI exit.
        /// </summary>
        public AlgoS25FL064LStatusAndConfig(IAlgoFpgaV04 api, AlgoS25FL064LAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            StatusReg = 0x00;
            ConfigReg1 = 0x00;
            ConfigReg2 = 0x60;
            ConfigReg3 = 0x78;
            Enabled = true;
        }


        #region IRun Members

        public void Run()
        {
            // Clears bit 0, so ConfigReg1 0x03 becomes 0x02. The lock step later writes the full
            // UserSRP1 byte, but only when that bit is set.
            _config1value = (byte)(ConfigReg1 & 0xFE);

            // Only Program and Verify act; other job operations return without touching the
            // device.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        SQspiCommandParameters wCmd = new SQspiCommandParameters("Write Registers", 0x01, 1, 0, 1, 0, 0, 0,
                                                                                 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                        // The data bytes go out in register order: status, configuration 1 with
                        // bit 0 cleared, then 2 and 3. A failed response throws ProgrammingError
                        // before any wait or read-back.
                        spiApiResponse response = _api.WriteCmdFifoData(wCmd, 0, new byte[] { StatusReg, _config1value, ConfigReg2, ConfigReg3}, true, false);

                        if (response.Fail)
                            throw new ViperException(ErrorCodes.ProgrammingError,
                                $" Failed to Write Status and Configuration Registers - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                        // Waits 100 ms before the next command. A second 100 ms wait follows
                        // whether or not the QPI exit is sent.
                        Thread.Sleep(100);

                        // Exit QPI write command
                        if (_parms.Ref.UserQpiEnable)
                        {
                            // Sent only when Validate found bit 3 set in ConfigReg2, and always
                            // before any of the read-backs below.
                            wCmd = new SQspiCommandParameters("Exit QPI", 0xF5, 4, 0, 0, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                            response = _api.WriteCmdFifoData(wCmd, 0, new byte[] { }, true, false);
                            if (response.Fail)
                                throw new ViperException(ErrorCodes.ProgrammingError,
                                    $" Failed to Exit QPI - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                        }

                        Thread.Sleep(100);

                        SQspiCommandParameters rCmd = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);
                        _api.ReadDataFifo(rCmd, 0x00, 1, 1, out byte[] statusReg);
                        // Only the bits in StatusRegisterMask are compared, so bits outside it may
                        // differ. For example, with a mask of 0x7C, a written 0x00 that reads back
                        // as 0x03 still passes.
                        if ((StatusReg & _parms.StatusRegisterMask) != (statusReg[0] & _parms.StatusRegisterMask))
                            throw new ViperException(ErrorCodes.VerifyError,
                                $"Status Register - Bit:[7-0] - Expected:0x{StatusReg & _parms.StatusRegisterMask:X2} - Actual:0x{statusReg[0] & _parms.StatusRegisterMask:X2} ");


                        rCmd = new SQspiCommandParameters("Read Configuration Register 1", 0x35, 1, 0, 1, 0, 0, 0);
                        _api.ReadDataFifo(rCmd, 0x00, 1, 1, out byte[] config1);
                        if ((_config1value & _parms.ConfigurationRegMask[0]) != (config1[0] & _parms.ConfigurationRegMask[0]))
                            throw new ViperException(ErrorCodes.VerifyError,
                                $"Configuration Register 1 - Bit:[7-0] - Expected:0x{_config1value & _parms.ConfigurationRegMask[0]:X2} - Actual:0x{config1[0] & _parms.ConfigurationRegMask[0]:X2} ");

                        // Stores the raw, unmasked read-back in PostConfig1Value, but only after
                        // it has passed the check.
                        _parms.PostConfig1Value = config1[0];


                        rCmd = new SQspiCommandParameters("Read Configuration Register 2", 0x15, 1, 0, 1, 0, 0, 0);
                        _api.ReadDataFifo(rCmd, 0x00, 1, 1, out byte[] config2);

                        // when QPI public command mode is enabled, read back of config2 register won't have it set
                        if (_parms.Ref.UserQpiEnable)
                        {
                            config2[0] |= 0x08;
                        }

                        // The comparison runs after the bit 3 adjustment, so when UserQpiEnable is
                        // true, a ConfigReg2 with bit 3 set still matches.
                        if ((ConfigReg2 & _parms.ConfigurationRegMask[1]) != (config2[0] & _parms.ConfigurationRegMask[1]))
                            throw new ViperException(ErrorCodes.VerifyError,
                                $"Configuration Register 2 - Bit:[7-0] - Expected:0x{ConfigReg2 & _parms.ConfigurationRegMask[1]:X2} - Actual:0x{config2[0] & _parms.ConfigurationRegMask[1]:X2} ");


                        rCmd = new SQspiCommandParameters("Read Configuration Register 3", 0x33, 1, 0, 1, 0, 0, 0);
                        _api.ReadDataFifo(rCmd, 0x00, 1, 1, out byte[] config3);
                        if ((ConfigReg3 & _parms.ConfigurationRegMask[2]) != (config3[0] & _parms.ConfigurationRegMask[2]))
                            throw new ViperException(ErrorCodes.VerifyError,
                                $"Configuration Register 3 - Bit:[7-0] - Expected:0x{ConfigReg3 & _parms.ConfigurationRegMask[2]:X2} - Actual:0x{config3[0] & _parms.ConfigurationRegMask[2]:X2} ");

                        break;
                    }

                // Compares against the Ref values stored by the status and configuration read
                // step, not against a fresh read. Unlike Program, this uses ConfigReg1 with bit 0
                // included wherever mask 0 covers that bit.
                case JobOperation.Verify:
                    if ((StatusReg & _parms.StatusRegisterMask) != (_parms.Ref.VerifyStatusReg & _parms.StatusRegisterMask))
                        throw new ViperException(ErrorCodes.VerifyError,
                            $"Status Register - Bit:[7-0] - Expected:0x{(StatusReg & _parms.StatusRegisterMask):X2} - Actual:0x{(_parms.Ref.VerifyStatusReg & _parms.StatusRegisterMask):X2} ");

                    if ((ConfigReg1 & _parms.ConfigurationRegMask[0]) != (_parms.Ref.VerifyConfigReg1 & _parms.ConfigurationRegMask[0]))
                        throw new ViperException(ErrorCodes.VerifyError,
                            $"Configuration Register 1 - Bit:[7-0] - Expected:0x{(ConfigReg1 & _parms.ConfigurationRegMask[0]):X2} - Actual:0x{(_parms.Ref.VerifyConfigReg1 & _parms.ConfigurationRegMask[0]):X2} ");

                    if ((ConfigReg2 & _parms.ConfigurationRegMask[1]) != (_parms.Ref.VerifyConfigReg2 & _parms.ConfigurationRegMask[1]))
                        throw new ViperException(ErrorCodes.VerifyError,
                            $"Configuration Register 2 - Bit:[7-0] - Expected:0x{(ConfigReg2 & _parms.ConfigurationRegMask[1]):X2} - Actual:0x{(_parms.Ref.VerifyConfigReg2 & _parms.ConfigurationRegMask[1]):X2} ");

                    if ((ConfigReg3 & _parms.ConfigurationRegMask[2]) != (_parms.Ref.VerifyConfigReg3 & _parms.ConfigurationRegMask[2]))
                        throw new ViperException(ErrorCodes.VerifyError,
                            $"Configuration Register 3 - Bit:[7-0] - Expected:0x{(ConfigReg3 & _parms.ConfigurationRegMask[2]):X2} - Actual:0x{(_parms.Ref.VerifyConfigReg3 & _parms.ConfigurationRegMask[2]):X2} ");

                    break;
            }
        }
        #endregion

        #region IOperation Members
        /// <summary>
        /// A bit outside a mask makes value | mask differ from mask. For example, mask 0x7C with
        /// value 0x80 gives 0xFC, so an error is added. Status and register 1 both use code 201,
        /// and registers 2 and 3 use 202 and 203. Returns true if any register failed.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasError = false;

            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(201, $"Invalid value in Status Register - " +
                                                          $"Value: 0x{StatusReg:X2} - Usable bit Mask: 0x{_parms.StatusRegisterMask:X2} "));
                hasError = true;
            }

            if ((ConfigReg1 | _parms.ConfigurationRegMask[0]) != _parms.ConfigurationRegMask[0])
            {
                errors.Add(new DriverValidationError(201, $"Invalid value in Configuration Register 1 - " +
                                                          $"Value: 0x{ConfigReg1:X2} - Usable bit Mask: 0x{_parms.ConfigurationRegMask[0]:X2} "));
                hasError = true;
            }

            if ((ConfigReg2 | _parms.ConfigurationRegMask[1]) != _parms.ConfigurationRegMask[1])
            {
                errors.Add(new DriverValidationError(202, $"Invalid value in Configuration Register 2 - " +
                                                          $"Value: 0x{ConfigReg2:X2} - Usable bit Mask: 0x{_parms.ConfigurationRegMask[1]:X2} "));
                hasError = true;
            }

            if ((ConfigReg3 | _parms.ConfigurationRegMask[2]) != _parms.ConfigurationRegMask[2])
            {
                errors.Add(new DriverValidationError(203, $"Invalid value in Configuration Register 3 - " +
                                                          $"Value: 0x{ConfigReg3:X2} - Usable bit Mask: 0x{_parms.ConfigurationRegMask[2]:X2} "));
                hasError = true;
            }

            // These Ref values are set on every call, even when errors were added, and Run and the
            // SRP1 lock step read them later.
            if ((ConfigReg2 & 0x08) == 0x08)
                _parms.Ref.UserQpiEnable = true;
            else
                _parms.Ref.UserQpiEnable = false;

            _parms.Ref.UserSRP1 = ConfigReg1;
            
            return hasError;
        }

        /// <summary>
        /// No test is done here; it reports no error.
        /// </summary>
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
