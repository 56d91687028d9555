/*
 * Writes, checks or reads back a flash device's Status Register 1 and Configuration Register,
 * depending on the job's operation, and then reloads the page and sector layout from the device
 * into the shared algorithm settings. Run picks a path from _parms.JobOperation. Program writes
 * both registers in one command and compares them with the bytes held in _parms.Ref. Verify only
 * compares, and Read copies Status Register 1, the Configuration Register and Status Register 2
 * into _parms.Ref. Whatever the operation, StatusRegister2Configuration then rewrites PageSize,
 * NumUserPages, SectorSetup and SectorSize, which the PPB settings operation reads to count and
 * address its regions.
 */
using System;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using ViperExceptions;
using AlgoFoundation;
using MelmeTro.AlgoS25FL512S;
using System.Collections.ObjectModel;

namespace MelmeTro.AlgoS25FL127S
{
    [Serializable]
    public class AlgoS25FL127SPostRegionStatusAndConfig : IRun, IOperation
    {
        /// <summary>
        /// Bits the device is expected to already have set. Validate rejects any requested value
        /// that clears one of them. Both default to 0, and with 0 those two checks always pass.
        /// </summary>
        private byte _statusRegisterDefault = 0, _configRegisterDefault = 0;
        private IAlgoFpgaV04 _api;
        /// <summary>
        /// Shared settings: the requested register bytes in Ref, plus the page and sector layout
        /// that this operation rewrites from the device.
        /// </summary>
        private AlgoS25FL127SAlgorithmSettings _parms;

        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }


        public bool Enabled { get; set; }

        /// <summary>
        /// The default register bytes are only consulted by Validate, and the operation starts
        /// enabled.
        /// </summary>
        public AlgoS25FL127SPostRegionStatusAndConfig(IAlgoFpgaV04 api, AlgoS25FL127SAlgorithmSettings algoParameter, byte defaultStatusReg = 0, byte defaultConfigReg = 0)
        {
            _api = api;
            _parms = algoParameter;
            _statusRegisterDefault = defaultStatusReg;
            _configRegisterDefault = defaultConfigReg;
            Enabled = true;
        }

        public void Run()
        {
            // JobOperation values other than Program, Verify and Read skip the register access but
            // still reach StatusRegister2Configuration below.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    SQspiCommandParameters registerParms = new SQspiCommandParameters("Read Configuration Register",
                        FL127SCsrCommands.ReadConfigurationRegister, 1, 0, 1, 0, 0, 0);
                    _api.ReadDataFifo(registerParms, 0, 1, 1, out byte[] dataOut);
                    // The requested CR is OR'd with the device's current bits under mask 0x2C, so
                    // those bits stay set when the device already has them. For example, Ref 0x02
                    // and device 0x24 give 0x02 | (0x24 & 0x2C) = 0x26.
                    byte configRegister = (byte)((_parms.Ref.ConfigReg1) | (dataOut[0] & 0x2C));
                    SQspiCommandParameters parms = new SQspiCommandParameters("Write Status and Configuration Register",
                        FL127SCsrCommands.WriteStatusAndConfigurationRegister, 1, 0, 1, 0, 0, 0, 5, 6, 0xfc, 0, 0xBF);
                    // Status Register 1 and the merged Configuration Register go out as the two
                    // data bytes of a single write command, SR1 first. A failed response throws
                    // before any readback.
                    spiApiResponse response = _api.WriteCmdFifoData(parms, 0, new byte[] { _parms.Ref.StatusReg, configRegister }, true);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.Fail, string.Format
                            (" Failed to write Registers - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));
                    }
                    VerifyRegister();
                    break;

                case JobOperation.Verify:
                    VerifyRegister();
                    break;

                case JobOperation.Read:
                    // Each register is read in turn, logged and stored into _parms.Ref, replacing
                    // the requested bytes with what the device holds.
                    parms = new SQspiCommandParameters("Read Status Register 1",
                        FL127SCsrCommands.ReadStatusRegister1, 1, 0, 1, 0, 0, 0);
                    response = _api.ReadDataFifo(parms, 0, 1, 1, out byte[] data);
                    Logger.Info($"Read - Status Register: {data[0]:X2}");
                    _parms.Ref.StatusReg = data[0];
                    parms = new SQspiCommandParameters("Read Configuration Register",
                        FL127SCsrCommands.ReadConfigurationRegister, 1, 0, 1, 0, 0, 0);
                    response = _api.ReadDataFifo(parms, 0, 1, 1, out data);
                    Logger.Info($"Read - Configuration Register: {data[0]:X2}");
                    _parms.Ref.ConfigReg1 = data[0];
                    parms = new SQspiCommandParameters("Read Status Register 2",
                        FL127SCsrCommands.ReadStatusRegister2, 1, 0, 1, 0, 0, 0);
                    response = _api.ReadDataFifo(parms, 0, 1, 1, out data);
                    Logger.Info($"Read - Status Register 2: {data[0]:X2}");
                    _parms.Ref.StatusReg2 = data[0];
                    break;
            }

            // Runs after every operation, so the page and sector settings always reflect the
            // device's current register bits on return.
            StatusRegister2Configuration();
            return;
        }

        /// <summary>
        /// Reads SR1 and then CR and compares each with the expected byte in _parms.Ref. The first
        /// difference throws FlashReadbackCompareError, so an SR1 mismatch is reported without CR
        /// being read.
        /// </summary>
        private void VerifyRegister()
        {
            SQspiCommandParameters parms = new SQspiCommandParameters("Read Status Register 1",
                FL127SCsrCommands.ReadStatusRegister1, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms, 0, 1, 1, out byte[] statusRegister);
            Logger.Info($"Status Register value from device: {statusRegister[0]:X2}");
            if (_parms.Ref.StatusReg != statusRegister[0])
            {
                throw new ViperException(ErrorCodes.FlashReadbackCompareError, string.Format
                    ("Status Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.StatusReg, statusRegister[0]));
            }
            parms = new SQspiCommandParameters("Read Configuration Register",
                FL127SCsrCommands.ReadConfigurationRegister, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms, 0, 1, 1, out byte[] configurationRegister);
            Logger.Info($"Configuration Register value from device: {configurationRegister[0]:X2}");
            if (_parms.Ref.ConfigReg1 != configurationRegister[0])
            {
                throw new ViperException(ErrorCodes.FlashReadbackCompareError, string.Format
                    ("Configuration Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ",
                        _parms.Ref.ConfigReg1, configurationRegister[0]));
            }
        }

        /// <summary>
        /// Reads SR2 and CR and derives the layout from them. SR2 bit 6 gives the page size, CR
        /// mask 0x04 picks top instead of bottom hybrid sectors, and SR2 mask 0x80 overrides both
        /// with uniform 256 KB sectors.
        /// </summary>
        private void StatusRegister2Configuration()
        {
            SQspiCommandParameters parms = new SQspiCommandParameters("Read Status Register 2",
                FL127SCsrCommands.ReadStatusRegister2, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms, 0, 1, 1, out byte[] statusRegister2);
            parms = new SQspiCommandParameters("Read Configuration Register",
                FL127SCsrCommands.ReadConfigurationRegister, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms, 0, 1, 1, out byte[] configurationRegister);


            // Status register 2 bit 6 selects a 512-byte page; otherwise the page is 256 bytes.
            // The array size stays the same, so the page count follows the page size.
            long arraySize = _parms.NumUserPages * _parms.PageSize;
            if ((statusRegister2[0] & 0x40) == 0x40)
            {
                _parms.PageSize = 512;
            }
            else
            {
                _parms.PageSize = 256;
            }
            // Example: 65536 pages of 256 bytes is 16777216 bytes, which with 512-byte pages
            // becomes 32768 pages. Integer division drops any remainder.
            _parms.NumUserPages = arraySize / _parms.PageSize;
            // Bottom hybrid with 64 KB sectors is the starting layout. The 0x80 check runs last,
            // so uniform sectors win even when CR mask 0x04 is also set.
            _parms.SectorSetup = S25XSectorStructureType.BottomHybridConfiguration;
            _parms.SectorSize = S25XSectorSize.Sectors64Kb;
            if ((configurationRegister[0] & 0x04) == 0x04)
            {
                _parms.SectorSetup = S25XSectorStructureType.TopHybridConfiguration;
            }
            if ((statusRegister2[0] & 0x80) == 0x80)
            {
                _parms.SectorSize = S25XSectorSize.Sectors256Kb;
                _parms.SectorSetup = S25XSectorStructureType.UniformSectors;
            }
        }

        /// <summary>
        /// Returns true when at least one error was added. Every check runs without an early
        /// return, so all problems are reported together.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool retVal = false;
            // OR with the mask equals the mask only when the value has no bits outside it. For
            // example, value 0x9C with mask 0x1C gives 0x9C, which differs from 0x1C and fails.
            if ((_parms.Ref.StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(ValidationCategory.Error, $"Invalid value in Status Register - Value:0x{_parms.Ref.StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                retVal = true;
            }
            // Every bit set in the default must also be set in the requested value. For example,
            // default 0x04 with value 0x00 fails because 0x00 & 0x04 is 0.
            if ((_parms.Ref.StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
            {
                errors.Add(new DriverValidationError(ValidationCategory.Error, $"Invalid value in Status Register - Value:0x{_parms.Ref.StatusReg:X2} - Already programmed bits:0x{_statusRegisterDefault:X2} "));
                retVal = true;
            }
            if ((_parms.Ref.StatusReg2 | _parms.StatusRegister2Mask) != _parms.StatusRegister2Mask)
            {
                errors.Add(new DriverValidationError(ValidationCategory.Error, $"Invalid value in Status Register 2 - Value:0x{_parms.Ref.StatusReg2:X2} - Usable bit Mask:0x{_parms.StatusRegister2Mask:X2} "));
                retVal = true;
            }
            // Unlike the other checks, a CR mask violation is filed as a RangeError.
            if ((_parms.Ref.ConfigReg1 | _parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
            {
                errors.Add(new DriverValidationError(ValidationCategory.RangeError, $"Invalid value in Configuration Register - Value:0x{_parms.Ref.ConfigReg1:X2} - Usable bit Mask:0x{_parms.ConfigurationRegisterMask:X2} "));
                retVal = true;
            }
            if ((_parms.Ref.ConfigReg1 & _configRegisterDefault) != _configRegisterDefault)
            {
                errors.Add(new DriverValidationError(ValidationCategory.Error, $"Invalid value in Configuration Register - Value:0x{_parms.Ref.ConfigReg1:X2} - Already programmed bits:0x{_configRegisterDefault:X2} "));
                retVal = true;
            }
            // When CR1 bit 3 (BPNV) is set, SR1 bits 4:2 (0x1C) must all be set too.
            if (((_parms.Ref.ConfigReg1 & 0x08) == 0x08) && ((_parms.Ref.StatusReg & 0x1C) != 0x1C))
            {
                errors.Add(new DriverValidationError(ValidationCategory.RangeError, $"Invalid value in Status Register 1 - BP_NV bit (CR1[3]) has been set, BP bits (SR1[4:2]) must also be set - Configuration Register 1 Value:0x{_parms.Ref.ConfigReg1:X2}, Status Register 1 Value:0x{_parms.Ref.StatusReg:X2} "));
                retVal = true;
            }
            return retVal;
        }
        /// <summary>
        /// Reports no test errors. GetData, PutData, Get and Put below all return null.
        /// </summary>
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
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
