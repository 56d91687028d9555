// Stand-in for the serial NOR flash chip on the programmer socket: a plain simulation of the array,
// the OTP bytes and the registers, driven opcode by opcode. No timing: every command completes at once.
using System;
using System.Collections.Generic;

namespace AlgoApi
{
    /// <summary>
    /// The chip families, which differ in where the security area and the one-time register bits lie.
    /// </summary>
    public enum ChipFamily
    {
        /// <summary>FL-L: four 256-byte security regions (0x48/0x42/0x44), locked by CR1 bits 5:2.</summary>
        FlL,
    }

    /// <summary>
    /// A simulated flash chip that answers with the ID and array size it is given. The array is erased to
    /// 0xFF and programming ANDs into it. Registers are bytes written and read back by opcode.
    /// </summary>
    public class SimulatedFlashChip
    {
        private const byte WipBit = 0x01;
        private const byte WelBit = 0x02;
        private const byte EraseErrorBit = 0x20;
        private const byte ProgramErrorBit = 0x40;

        private readonly byte[] _array;
        private readonly byte[] _otp = new byte[0x400];
        private readonly byte[] _uniqueId = new byte[16];
        private readonly byte _configOneTimeBits;
        private byte _status;
        private byte _errors;
        private bool _writeEnabled;
        private byte _config1;
        private byte _config2;
        private byte _config3;

        public SimulatedFlashChip(ChipFamily family, byte[] id, long sizeBytes)
        {
            Family = family;
            Id = id;
            _array = new byte[sizeBytes];
            Array.Fill(_array, (byte)0xFF);
            Array.Fill(_otp, (byte)0xFF);
            for (int i = 0; i < _uniqueId.Length; i++)
            {
                _uniqueId[i] = (byte)(0x30 + i * 7);
            }
            _configOneTimeBits = 0x3C;
        }

        public ChipFamily Family { get; }
        public byte[] Id { get; }
        public byte[] UniqueId => _uniqueId;

        private byte Status1 => (byte)(_status | _errors | (_writeEnabled ? WelBit : 0));

        /// <summary>
        /// A power cycle drops the volatile state: the write enable latch and the error bits.
        /// </summary>
        public void PowerUp()
        {
            _writeEnabled = false;
            _errors = 0;
        }

        /// <summary>
        /// An opcode that returns data: readLength bytes from address.
        /// </summary>
        public byte[] Read(byte opcode, long address, int readLength)
        {
            var result = new byte[readLength];
            for (int i = 0; i < readLength; i++)
            {
                result[i] = ReadByte(opcode, address + i, i);
            }
            return result;
        }

        private byte ReadByte(byte opcode, long address, int index)
        {
            switch (opcode)
            {
                case 0x9F:
                    return index < Id.Length ? Id[index] : (byte)0xFF;
                case 0x05:
                    return Status1;
                case 0x35:
                    return _config1;
                case 0x15:
                    return _config2;
                case 0x33:
                    return _config3;
                case 0x4B:
                    return address < _uniqueId.Length ? _uniqueId[address] : _otp[address % _otp.Length];
                case 0x48:
                    return _otp[address % _otp.Length];
                case 0x03:
                case 0x0B:
                case 0x6B:
                    return _array[address % _array.Length];
                default:
                    throw new NotSupportedException($"Simulated chip: read opcode 0x{opcode:X2} is not modelled");
            }
        }

        /// <summary>
        /// An opcode that takes data (or none): register writes, program, write enable and the like.
        /// </summary>
        public void Write(byte opcode, long address, byte[] data)
        {
            switch (opcode)
            {
                case 0x06:
                    _writeEnabled = true;
                    return;
                case 0x04:
                    _writeEnabled = false;
                    return;
                case 0x30:
                    _errors = 0;
                    return;
            }

            if (!_writeEnabled)
            {
                return;
            }
            _writeEnabled = false;
            switch (opcode)
            {
                case 0x01:
                    if (data.Length > 0) _status = (byte)(data[0] & 0xFC & ~WipBit);
                    if (data.Length > 1) _config1 = (byte)(data[1] | (_config1 & _configOneTimeBits));
                    if (data.Length > 2) _config2 = data[2];
                    if (data.Length > 3) _config3 = data[3];
                    break;
                case 0x02:
                case 0x32:
                    for (int i = 0; i < data.Length; i++)
                    {
                        _array[(address + i) % _array.Length] &= data[i];
                    }
                    break;
                case 0x42:
                    if (SecurityRegionLocked(address))
                    {
                        _errors |= ProgramErrorBit;
                        break;
                    }
                    for (int i = 0; i < data.Length; i++)
                    {
                        _otp[(address + i) % _otp.Length] &= data[i];
                    }
                    break;
                default:
                    throw new NotSupportedException($"Simulated chip: write opcode 0x{opcode:X2} is not modelled");
            }
        }

        /// <summary>
        /// An erase opcode at address; sectorSize is the size of the array sector it erases.
        /// </summary>
        public void Erase(byte opcode, long address, long sectorSize)
        {
            if (!_writeEnabled)
            {
                return;
            }
            _writeEnabled = false;
            switch (opcode)
            {
                case 0x20:
                case 0xD8:
                case 0xDC:
                    long start = (address % _array.Length) / sectorSize * sectorSize;
                    Array.Fill(_array, (byte)0xFF, (int)start, (int)Math.Min(sectorSize, _array.Length - start));
                    break;
                case 0x44:
                    if (SecurityRegionLocked(address))
                    {
                        _errors |= EraseErrorBit;
                        break;
                    }
                    Array.Fill(_otp, (byte)0xFF, (int)(address % _otp.Length) / 0x100 * 0x100, 0x100);
                    break;
                default:
                    throw new NotSupportedException($"Simulated chip: erase opcode 0x{opcode:X2} is not modelled");
            }
        }

        /// <summary>
        /// FL-L: CR1 bit 2 + n locks security region n (one-time, set only).
        /// </summary>
        private bool SecurityRegionLocked(long address)
        {
            return (_config1 & (0x04 << (int)((address % _otp.Length) / 0x100))) != 0;
        }
    }
}
