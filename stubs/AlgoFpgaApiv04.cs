// Stand-in for the programmer hardware (the FPGA behind the V04 API): it turns each API call into the
// SPI commands it stands for and sends them to a simulated flash chip.
using System;
using System.Linq;

namespace AlgoApi
{
    /// <summary>
    /// The V04 hardware API over a SimulatedFlashChip. Streamed data (program, verify, blank check)
    /// comes from the host through SupplyHostData, since the algorithms never pass it themselves.
    /// </summary>
    public class AlgoFpgaApiv04 : IAlgoFpgaV04
    {
        private byte[] _hostData;
        private spiApiResponse _pending = new spiApiResponse();
        private bool _powered;

        public AlgoFpgaApiv04(SimulatedFlashChip chip)
        {
            Chip = chip;
        }

        public SimulatedFlashChip Chip { get; }

        /// <summary>
        /// Switches the device supply. While it is off, reads answer 0xFF and writes are lost.
        /// </summary>
        public void SetDevicePower(bool on)
        {
            if (on && !_powered)
            {
                Chip.PowerUp();
            }
            _powered = on;
        }

        /// <summary>
        /// The bytes the host streams for the next BeginWriteData or BeginVerifyData.
        /// </summary>
        public void SupplyHostData(byte[] data)
        {
            _hostData = data;
        }

        public string CreateStringFromBuffer(string prefix, byte[] buffer)
        {
            return prefix + string.Join(" ", (buffer ?? Array.Empty<byte>()).Select(b => b.ToString("X2")));
        }

        public void EnableChipSelect2(bool enable)
        {
            Chip.SelectDie(enable ? 1 : 0);
        }

        public void ResetCommandInterface()
        {
            _pending = new spiApiResponse();
        }

        public bool SendCommand(out UInt32 status, byte command, UInt32 address = 0, UInt32 addressByteCount = 0, UInt32 commandBits = 8)
        {
            Write(command, address, Array.Empty<byte>());
            status = Status();
            return false;
        }

        public apiResponseDetails ReadSpecialData(byte serialBuffer, UInt32 bufferLength, UInt32 waitTime = 10, UInt32 rdId = 0)
        {
            return new apiResponseDetails { Status = spiApiResponseStatus.apiSuccess, ResponseData = Read(serialBuffer, 0, (int)bufferLength) };
        }

        public apiResponseDetails ReadSpecialMemory(byte[] commandBytes, UInt32 readLength, UInt32 waitTime = 10, UInt32 commandBits = 8, UInt32 wordSize = 1)
        {
            if (commandBytes.Length == 0)
            {
                Write((byte)readLength, 0, Array.Empty<byte>());
                return new apiResponseDetails { Status = spiApiResponseStatus.apiSuccess, ResponseData = Array.Empty<byte>() };
            }
            // The read OTP command carries a trailing dummy byte after its address.
            int addressBytes = commandBytes.Length - (commandBytes[0] == 0x4B ? 2 : 1);
            return new apiResponseDetails
            {
                Status = spiApiResponseStatus.apiSuccess,
                ResponseData = Read(commandBytes[0], Address(commandBytes, addressBytes), (int)readLength)
            };
        }

        public spiApiResponse WriteSpecialMemory(byte[] commandBytes, byte[] data, UInt32 waitTime, UInt32 commandBits)
        {
            Write(commandBytes[0], Address(commandBytes, commandBytes.Length - 1), data);
            return new spiApiResponse { ResponseValue = Status() };
        }

        public spiApiResponse WriteRegister(SQspiCommandParameters cmd, UInt32 value, UInt32 byteCount)
        {
            byte[] data = Enumerable.Range(0, (int)byteCount).Select(i => (byte)(value >> (8 * ((int)byteCount - 1 - i)))).ToArray();
            return WriteCmdFifoData(cmd, 0, data);
        }

        public void EraseDevice(SQspiCommandParameters cmd, UInt32 count, UInt32 sectorSize, UInt32 startAddress, UInt32 addressStep = 0)
        {
            _pending = new spiApiResponse();
            for (uint i = 0; i < count && !_pending.Fail; i++)
            {
                uint address = startAddress + i * sectorSize;
                WriteEnable(cmd);
                if (_powered)
                {
                    Chip.Erase((byte)cmd.Instruction, address, sectorSize, (int)cmd.CmdBusWidth);
                }
                _pending = CheckStatus(cmd, true, $"Erase at 0x{address:X}");
            }
        }

        public spiApiResponse BeginWriteData(SQspiCommandParameters cmd, long numberOfPages, long pageSize, long pageOffset, long transferSize = 0)
        {
            _pending = new spiApiResponse();
            if (!HostDataCovers(numberOfPages * pageSize))
            {
                return _pending;
            }
            for (long page = 0; page < numberOfPages && !_pending.Fail; page++)
            {
                long address = (pageOffset + page) * pageSize;
                WriteEnable(cmd);
                Write((byte)cmd.Instruction, address, _hostData.AsSpan((int)(page * pageSize), (int)pageSize).ToArray(), cmd.CmdBusWidth);
                _pending = CheckStatus(cmd, true, $"Program at 0x{address:X}");
            }
            return new spiApiResponse();
        }

        public spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, long numberOfPages, long pageSize, long sliceSize, long pageOffset, long transferSize = 0)
        {
            _pending = new spiApiResponse();
            long length = numberOfPages * pageSize;
            if (!HostDataCovers(length))
            {
                return _pending;
            }
            long start = pageOffset * pageSize;
            byte[] device = Read((byte)cmd.Instruction, start, (int)length, cmd.CmdBusWidth);
            for (long i = 0; i < length; i++)
            {
                if (device[i] != _hostData[i])
                {
                    _pending = new spiApiResponse
                    {
                        Fail = true,
                        ResponseValue = (uint)(start + i),
                        ResponseString = $"mismatch at 0x{start + i:X}: expected 0x{_hostData[i]:X2}, read 0x{device[i]:X2}"
                    };
                    break;
                }
            }
            return new spiApiResponse();
        }

        public spiApiResponse EndVerifyData(UInt32 timeoutValue)
        {
            spiApiResponse result = _pending;
            _pending = new spiApiResponse();
            return result;
        }

        public void ReadData(SQspiCommandParameters cmd, UInt32 pageOffset, UInt32 numberOfPages, UInt32 pageSize, byte[] data, UInt32 timeoutMs)
        {
            Read((byte)cmd.Instruction, (long)pageOffset * pageSize, (int)(numberOfPages * pageSize), cmd.CmdBusWidth).CopyTo(data, 0);
        }

        public void ReadData(SQspiCommandParameters cmd, UInt32 pageOffset, UInt32 numberOfPages, UInt32 pageSize, UInt32 transferSize, byte[] data, UInt32 timeoutMs)
        {
            ReadData(cmd, pageOffset, numberOfPages, pageSize, data, timeoutMs);
        }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, UInt32 address, UInt32 numPreCommandBytesToDuplicate, UInt32 numBytesToRead, out byte[] data)
        {
            data = Read((byte)cmd.Instruction, address, (int)numBytesToRead, cmd.CmdBusWidth);
            return new spiApiResponse { ResponseValue = data.Length > 0 ? data[0] : 0u };
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, UInt32 address, byte[] data = null, bool checkStatus = true, bool checkError = true)
        {
            WriteEnable(cmd);
            Write((byte)cmd.Instruction, address, data ?? Array.Empty<byte>(), cmd.CmdBusWidth);
            return checkStatus ? CheckStatus(cmd, checkError, cmd.AlgoOpCommand) : new spiApiResponse { ResponseValue = Status() };
        }

        private bool HostDataCovers(long length)
        {
            if (_hostData != null && _hostData.Length >= length)
            {
                return true;
            }
            _pending = new spiApiResponse { Fail = true, ResponseString = "no host data streamed for this transfer" };
            return false;
        }

        private void WriteEnable(SQspiCommandParameters cmd)
        {
            if (cmd.WriteEnableCmd != 0)
            {
                Write((byte)cmd.WriteEnableCmd, 0, Array.Empty<byte>(), cmd.CmdBusWidth);
            }
        }

        /// <summary>
        /// Reads the command's status register and fails when checkError is set and a bit outside
        /// StatusCheckError is set.
        /// </summary>
        private spiApiResponse CheckStatus(SQspiCommandParameters cmd, bool checkError, string what)
        {
            if (cmd.StatusCheckCmd == 0)
            {
                return new spiApiResponse { ResponseValue = Status() };
            }
            byte status = Read((byte)cmd.StatusCheckCmd, 0, 1, cmd.CmdBusWidth)[0];
            bool fail = checkError && (status & ~cmd.StatusCheckError & 0xFF) != 0;
            return new spiApiResponse
            {
                Fail = fail,
                ResponseValue = status,
                ResponseString = fail ? $"{what} failed, status 0x{status:X2}" : ""
            };
        }

        private uint Status()
        {
            return Read(0x05, 0, 1)[0];
        }

        /// <summary>
        /// lanes is the bus width the opcode goes out on; status polls and write enables go with
        /// the command they belong to.
        /// </summary>
        private byte[] Read(byte opcode, long address, int length, uint lanes = 1)
        {
            if (!_powered)
            {
                return Enumerable.Repeat((byte)0xFF, length).ToArray();
            }
            return Chip.Read(opcode, address, length, (int)lanes);
        }

        private void Write(byte opcode, long address, byte[] data, uint lanes = 1)
        {
            if (_powered)
            {
                Chip.Write(opcode, address, data, (int)lanes);
            }
        }

        private static uint Address(byte[] commandBytes, int addressBytes)
        {
            uint address = 0;
            for (int i = 1; i <= addressBytes; i++)
            {
                address = (address << 8) | commandBytes[i];
            }
            return address;
        }
    }
}
