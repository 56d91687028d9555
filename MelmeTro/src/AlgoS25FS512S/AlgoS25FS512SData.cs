using AlgoApi;
using AlgoFoundation;
using MelmeTro.AlgoS25FLxxS;
using ViperExceptions;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Helper over the hardware API for the register address space (read 0x65 and write 0x71 any
    /// register), 4-byte addressing and the QPI interface. Init must be called before any other method.
    /// </summary>
    public class AlgoS25FS512SData : AlgoS25FLxxSData
    {
        private AlgoS25FS512SAlgorithmSettings _settings;

        public void Init(IAlgoFpgaV04 api, AlgoS25FS512SAlgorithmSettings parameter)
        {
            _api = api;
            _settings = parameter;
        }

        /// <summary>
        /// Reads the register at address, sending addressLength address bytes in the given mode.
        /// </summary>
        public byte ReadAnyRegisterByte(uint address, uint addressLength, S25XInterfaceMode mode, string description, bool log = true)
        {
            uint lanes = Lanes(mode);
            var command = new SQspiCommandParameters("Read Any Register", 0x65, lanes, lanes, lanes, addressLength, 0, 8);
            _api.ReadDataFifo(command, address, 1, 1, out byte[] data);
            if (log)
                Logger.Info($"{description}: 0x{data[0]:X2}");
            return data[0];
        }

        /// <summary>
        /// Writes the register at address after a write enable; with verify the register is read back
        /// and must hold the value.
        /// </summary>
        public void WriteAnyRegisterByte(uint address, uint addressLength, S25XInterfaceMode mode, byte value, string description, bool verify = false)
        {
            uint lanes = Lanes(mode);
            var command = new SQspiCommandParameters("Write Any Register", 0x71, lanes, lanes, lanes, addressLength, 0, 0, 5, 6, 0xFC, 0, 0xFF);
            spiApiResponse response = _api.WriteCmdFifoData(command, address, new[] { value });
            if (response.Fail)
                throw new ViperException(ErrorCodes.WriteFail, $"Failed to write {description} - {response.ResponseString}");
            byte actual;
            if (verify && (actual = ReadAnyRegisterByte(address, addressLength, mode, description, false)) != value)
                throw new ViperException(ErrorCodes.VerifyFailed, $"{description} - Expected:0x{value:X2} - Actual:0x{actual:X2}");
        }

        /// <summary>
        /// Enters 4-byte addressing (0xB7) in the current interface mode.
        /// </summary>
        public void Set4ByteAddressing()
        {
            uint lanes = Lanes(_settings.InterfaceMode);
            _api.WriteCmdFifoData(new SQspiCommandParameters("Enter 4 Byte Address Mode", 0xB7, lanes, 0, 0, 0, 0, 0), 0, new byte[0], false, false);
        }

        /// <summary>
        /// Sets the QPI bit of volatile configuration register 2; the device then answers in QPI.
        /// </summary>
        public void EnableQpiMode()
        {
            SetQpi(true);
        }

        /// <summary>
        /// Clears the QPI bit of volatile configuration register 2 when the device is in QPI.
        /// </summary>
        public void DisableQpiMode()
        {
            SetQpi(false);
        }

        private void SetQpi(bool qpi)
        {
            S25XInterfaceMode mode = qpi ? S25XInterfaceMode.Qpi : S25XInterfaceMode.Spi;
            if (_settings.InterfaceMode != mode)
            {
                uint addressLength = (uint)_settings.AddressLengthByte;
                byte cr2 = ReadAnyRegisterByte(0x800003, addressLength, _settings.InterfaceMode, "Volatile Configuration Register 2", false);
                WriteAnyRegisterByte(0x800003, addressLength, _settings.InterfaceMode, (byte)(qpi ? cr2 | 0x40 : cr2 & ~0x40), "Volatile Configuration Register 2");
                _settings.InterfaceMode = mode;
            }
        }

        private static uint Lanes(S25XInterfaceMode mode)
        {
            return mode == S25XInterfaceMode.Qpi ? 4u : 1u;
        }
    }
}
