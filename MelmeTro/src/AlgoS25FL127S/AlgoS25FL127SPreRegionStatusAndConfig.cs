/*
 * Puts a flash device's Status Register 1, Configuration Register and, when the ASP bits allow,
 * Status Register 2 into a clear state, keeping certain bits from the device and from the
 * requested values, then reads everything back. Run reads the ASP register, the Configuration
 * Register and Status Register 2, builds the write bytes from them and writes them in one command.
 * It throws on a failed read or write or on any readback mismatch. It ends by refreshing page
 * size, page count and sector layout in the shared settings from the device, as the post-region
 * step also does.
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
    public class AlgoS25FL127SPreRegionStatusAndConfig : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoS25FL127SAlgorithmSettings _parms;
        /// <summary>
        /// Clear values for the three registers. The SR2 value is recomputed from the device on
        /// every Run, and the CR value is combined with kept bits into a local variable.
        /// </summary>
        private byte _statusRegClearValue, _configRegClearValue, _statusReg2ClearValue;

        public bool Optional { get { return true; } }
        public string Name { get { return "Clear Device Register"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        /// <summary>
        /// All clear values default to 0x00, and the operation starts enabled.
        /// </summary>
        public AlgoS25FL127SPreRegionStatusAndConfig(IAlgoFpgaV04 api, AlgoS25FL127SAlgorithmSettings parms, byte statusRegClearValue = 0x00, byte configRegClearValue = 0x00, byte statusReg2ClearValue = 0x00)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _statusRegClearValue = statusRegClearValue;
            _configRegClearValue = configRegClearValue;
            _statusReg2ClearValue = statusReg2ClearValue;
        }

        public void Run()
        {
            SQspiCommandParameters registerParms = new SQspiCommandParameters("Read ASP Register",
                FL127SCsrCommands.ReadAdvanceSectorProtectionRegister, 1, 0, 1, 0, 0, 0);
            // The ASP register is read first because its bits under mask 0x06 decide, further
            // down, whether Status Register 2 is written.
            spiApiResponse response = _api.ReadDataFifo(registerParms, 0, 1, 1, out byte[] dataOut1);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadFail, string.Format(" Failed to read ASP Register - Status: {0:X}  ", response.ResponseValue));
            }
            Logger.Info($"Advanced Sector Protection Register Value - {dataOut1[0]:X2}");
            registerParms = new SQspiCommandParameters("Read Configuration Register",
                FL127SCsrCommands.ReadConfigurationRegister, 1, 0, 1, 0, 0, 0);
            response = _api.ReadDataFifo(registerParms, 0, 1, 1, out byte[] dataOut2);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadFail, string.Format(" Failed to read Configuration Register - Status: {0:X}  ", response.ResponseValue));
            }
            Logger.Info($"Configuration Register Value - {dataOut2[0]:X2}");
            // Bits under mask 0x2C that are set on the device or in the requested CR stay set in
            // the clear value. For example, clear 0x00, device 0x06 and requested 0x05 give 0x04 |
            // 0x04 = 0x04.
            byte configRegClearValue = (byte)(_configRegClearValue | (dataOut2[0] & 0x2C));
            configRegClearValue |= (byte)(_parms.Ref.ConfigReg1 & 0x2C);
            Logger.Info($"Config Register clear value: {configRegClearValue:X2}");
            registerParms = new SQspiCommandParameters("Read Status Register 2",
                FL127SCsrCommands.ReadStatusRegister2, 1, 0, 1, 0, 0, 0);
            response = _api.ReadDataFifo(registerParms, 0, 1, 1, out byte[] dataOut3);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadFail, string.Format(" Failed to read Status Register 2 - Status: {0:X}  ", response.ResponseValue));
            }
            Logger.Info($"Status Register 2 Value - {dataOut3[0]:X2}");
            // The top three bits (mask 0xE0) come from the device and are OR'd with the whole
            // requested SR2. For example, device 0xC3 and requested 0x40 give 0xC0 | 0x40 = 0xC0.
            _statusReg2ClearValue = (byte)(dataOut3[0] & 0xE0);
            _statusReg2ClearValue |= _parms.Ref.StatusReg2;

            SQspiCommandParameters parms = new(
                "Write Status and Configuration Register",
                FL127SCsrCommands.WriteStatusAndConfigurationRegister, 1, 0, 1, 0, 0, 0, 5, 6, 0xfc, 0, 0xBF);
            // Status Register 2 is sent as a third byte only when both ASP bits under mask 0x06
            // are set; otherwise only SR1 and CR are written.
            if ((dataOut1[0] & 0x06) == 0x06)
            {
                response = _api.WriteCmdFifoData(parms, 0, new byte[3] { _statusRegClearValue, configRegClearValue, _statusReg2ClearValue }, true);
            }
            else
            {
                response = _api.WriteCmdFifoData(parms, 0, new byte[2] { _statusRegClearValue, configRegClearValue }, true);
            }
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Fail, string.Format(" Failed to write Status and Configuration Registers - Status: {0:X}  ", response.ResponseValue));
            }
            SQspiCommandParameters parms1 = new SQspiCommandParameters("Read Status Register 1",
                FL127SCsrCommands.ReadStatusRegister1, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms1, 0, 1, 1, out byte[] statusRegister);
            // The readback checks run SR1, CR, then the CR bits under 0x2C against the requested
            // value, then SR2. The first mismatch throws FlashReadbackCompareError.
            if (_statusRegClearValue != statusRegister[0])
            {
                throw new ViperException(ErrorCodes.FlashReadbackCompareError, string.Format
                    ("Failed to Clear Status Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _statusRegClearValue, statusRegister[0]));
            }
            parms1 = new SQspiCommandParameters("Read Configuration Register",
                FL127SCsrCommands.ReadConfigurationRegister, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms1, 0, 1, 1, out byte[] configurationRegister);
            if (configRegClearValue != configurationRegister[0])
            {
                throw new ViperException(ErrorCodes.FlashReadbackCompareError, string.Format
                    ("Failed to Clear Configuration Register - Bit:[7:0] - Expected:0x{0:X} - Actual:0x{1:X} ", configRegClearValue, configurationRegister[0]));
            }
            // Beyond matching the written byte, the kept 0x2C bits must equal the requested ones.
            // A bit set on the device but absent from the requested CR therefore fails here.
            if ((_parms.Ref.ConfigReg1 & 0x2C) != (configurationRegister[0] & 0x2C))
            {
                throw new ViperException(ErrorCodes.FlashReadbackCompareError, string.Format
                    ("Configuration Register Otp bits:[5,3,2] - Expected:0x{0:X} - Actual:0x{1:X} ", (_parms.Ref.ConfigReg1 & 0x2C), (configurationRegister[0] & 0x2C)));
            }
            parms1 = new SQspiCommandParameters("Read Status Register 2",
               FL127SCsrCommands.ReadStatusRegister2, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms1, 0, 1, 1, out byte[] statusRegister2);
            // For Status register 2 verification all bits are accounted for
            if (_parms.Ref.StatusReg2 != statusRegister2[0])
            {
                throw new ViperException(ErrorCodes.FlashReadbackCompareError, string.Format
                    ("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _parms.Ref.StatusReg2, statusRegister2[0]));
            }

            // Rereads SR2 and CR so that the shared page and sector settings match the device
            // after the write.
            StatusRegister2Configuration();

            return;
        }
        /// <summary>
        /// Same derivation as the post-region operation. SR2 bit 6 selects 512-byte or 256-byte
        /// pages, and NumUserPages is rescaled to keep the array size. CR mask 0x04 selects top
        /// over bottom hybrid, and SR2 mask 0x80 forces uniform 256 KB sectors.
        /// </summary>
        private void StatusRegister2Configuration()
        {
            SQspiCommandParameters parms = new SQspiCommandParameters("Read Status Register 2",
                FL127SCsrCommands.ReadStatusRegister2, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms, 0, 1, 1, out byte[] statusRegister2);
            parms = new SQspiCommandParameters("Read Configuration Register",
                FL127SCsrCommands.ReadConfigurationRegister, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(parms, 0, 1, 1, out byte[] configurationRegister);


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
            // Example: 32768 pages of 512 bytes become 65536 pages of 256 bytes.
            _parms.NumUserPages = arraySize / _parms.PageSize;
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
        /// Adds no errors and always reports success.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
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
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
