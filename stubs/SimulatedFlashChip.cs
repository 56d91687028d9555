// Stand-in for the serial NOR flash chip on the programmer socket: a plain simulation of the array,
// the OTP bytes and the registers, driven opcode by opcode. No timing: every command completes at once.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlgoApi
{
    /// <summary>
    /// The chip families, which differ in the layout of the security area and in the one-time bits
    /// of configuration register 1.
    /// </summary>
    public enum ChipFamily
    {
        /// <summary>FL-L: four 256-byte security regions (0x48/0x42/0x44), locked by CR1 bits 5:2.</summary>
        FlL,
        /// <summary>FL-S: 32 OTP regions of 32 bytes, locked by the bits of the lock bytes 0x10-0x13.</summary>
        FlS,
        /// <summary>FL-P: OTP bytes 0x102-0x2FF in groups locked by the bits of the lock bytes 0x100,
        /// 0x112, 0x113, 0x214 and 0x215.</summary>
        FlP,
        /// <summary>FS-S: OTP as FL-S; registers in an address space read with 0x65 and written with
        /// 0x71 (non-volatile 0x000000-0x000005, volatile 0x800000-0x800005); volatile CR2 bit 7
        /// selects 4-byte addressing and bit 6 QPI, where the chip only answers 4-line commands.</summary>
        FsS,
    }

    /// <summary>
    /// A simulated flash chip of one or two dies (the second one selected by chip select 2) that answers
    /// with the ID and array size it is given. The array is erased to 0xFF and programming ANDs into it.
    /// Registers are bytes written and read back by opcode.
    /// </summary>
    public class SimulatedFlashChip
    {
        private readonly Die[] _dies;
        private Die _die;

        public SimulatedFlashChip(ChipFamily family, byte[] id, long sizeBytes, int dies = 1)
        {
            Family = family;
            Id = id;
            _dies = Enumerable.Range(0, dies).Select(index => new Die(this, sizeBytes / dies, index)).ToArray();
            _die = _dies[0];
        }

        public ChipFamily Family { get; }
        public byte[] Id { get; }

        public byte[] UniqueId(int die = 0) => _dies[die].UniqueId;

        /// <summary>
        /// Chip select 2 routes the commands to the second die.
        /// </summary>
        public void SelectDie(int index)
        {
            _die = _dies[Math.Min(index, _dies.Length - 1)];
        }

        /// <summary>
        /// A power cycle drops the volatile state of every die.
        /// </summary>
        public void PowerUp()
        {
            foreach (Die die in _dies)
            {
                die.PowerUp();
            }
            _die = _dies[0];
        }

        /// <summary>
        /// An opcode that returns data: readLength bytes from address. lanes is the width the opcode
        /// is sent with; an FS-S chip ignores an opcode sent in the other interface, so it reads 0xFF.
        /// </summary>
        public byte[] Read(byte opcode, long address, int readLength, int lanes = 1) =>
            _die.WrongLanes(lanes) ? Enumerable.Repeat((byte)0xFF, readLength).ToArray() : _die.Read(opcode, address, readLength);

        /// <summary>
        /// An opcode that takes data (or none): register writes, program, write enable and the like.
        /// </summary>
        public void Write(byte opcode, long address, byte[] data, int lanes = 1)
        {
            if (!_die.WrongLanes(lanes)) _die.Write(opcode, address, data);
        }

        /// <summary>
        /// An erase opcode at address; sectorSize is the size of the array sector it erases.
        /// </summary>
        public void Erase(byte opcode, long address, long sectorSize, int lanes = 1)
        {
            if (!_die.WrongLanes(lanes)) _die.Erase(opcode, address, sectorSize);
        }

        private class Die
        {
            private const byte WelBit = 0x02;
            private const byte EraseErrorBit = 0x20;
            private const byte ProgramErrorBit = 0x40;

            private static readonly byte[] ArrayReads = { 0x03, 0x0B, 0x0C, 0x13, 0x6B, 0x6C, 0xEB, 0xEC };
            private static readonly byte[] ArrayPrograms = { 0x02, 0x12, 0x32, 0x34 };

            /// <summary>
            /// Registers written with one opcode and read with another: read opcode, size, erased value
            /// and whether programming only clears bits (one-time).
            /// </summary>
            private static readonly Dictionary<byte, (byte Read, int Size, byte Blank, bool OneTime)> Registers =
                new Dictionary<byte, (byte, int, byte, bool)>
                {
                    [0x2F] = (0x2B, 2, 0xFF, true),   // ASP
                    [0xE8] = (0xE7, 8, 0xFF, true),   // password, in the order it is sent
                    [0x43] = (0x41, 1, 0x00, false),  // non-volatile data learning register
                    [0x15] = (0x14, 4, 0x00, false),  // AutoBoot
                };

            private readonly SimulatedFlashChip _chip;
            private readonly byte[] _array;
            private readonly byte[] _otp = new byte[0x400];
            private readonly Dictionary<byte, byte[]> _registers = new Dictionary<byte, byte[]>();
            private readonly Dictionary<long, byte> _ppb = new Dictionary<long, byte>();
            private readonly Dictionary<long, byte> _dyb = new Dictionary<long, byte>();
            // SR1, CR1 and the third and fourth bytes of the write registers command.
            private readonly byte[] _statusConfig = new byte[4];
            private readonly byte[] _oneTimeBits;
            // FS-S register address space; SR1V is _statusConfig[0].
            private readonly byte[] _nonVolatile = { 0x00, 0x00, 0x00, 0x08, 0x00, 0x10, 0x00, 0x00 };
            private readonly byte[] _volatile = new byte[8];
            private byte _errors;
            private bool _writeEnabled;
            private bool _passwordUnlocked;
            private byte _bankAddress;

            public Die(SimulatedFlashChip chip, long sizeBytes, int index)
            {
                _chip = chip;
                _array = new byte[sizeBytes];
                Array.Fill(_array, (byte)0xFF);
                Array.Fill(_otp, (byte)0xFF);
                UniqueId = Enumerable.Range(0, 16).Select(i => (byte)(0x30 + index * 0x40 + i * 7)).ToArray();
                foreach (var register in Registers.Values)
                {
                    _registers[register.Read] = Enumerable.Repeat(register.Blank, register.Size).ToArray();
                }
                _oneTimeBits = chip.Family == ChipFamily.FlL ? new byte[] { 0, 0x3C, 0, 0 } : new byte[] { 0, 0x2C, 0xE0, 0 };
            }

            public byte[] UniqueId { get; }

            public bool WrongLanes(int lanes) => _chip.Family == ChipFamily.FsS && lanes != ((_volatile[3] & 0x40) != 0 ? 4 : 1);

            private ref byte AnyRegister(long address) =>
                ref address == 0x800000 ? ref _statusConfig[0] : ref (address >= 0x800000 ? _volatile : _nonVolatile)[address & 0x7];

            private bool PasswordMode => (_registers[0x2B][0] & 0x04) == 0;

            private bool ProtectionLocked => PasswordMode && !_passwordUnlocked;

            public void PowerUp()
            {
                _writeEnabled = false;
                _errors = 0;
                _passwordUnlocked = false;
                if (_chip.Family == ChipFamily.FsS)
                {
                    for (int i = 0; i < 6; i++) AnyRegister(0x800000 + i) = _nonVolatile[i];
                }
            }

            public byte[] Read(byte opcode, long address, int readLength)
            {
                var result = new byte[readLength];
                long start = address % _array.Length;
                if (ArrayReads.Contains(opcode) && start + readLength <= _array.Length)
                {
                    Array.Copy(_array, start, result, 0, readLength);
                    return result;
                }
                for (int i = 0; i < readLength; i++)
                {
                    result[i] = ReadByte(opcode, address + i, i);
                }
                return result;
            }

            private byte ReadByte(byte opcode, long address, int index)
            {
                if (ArrayReads.Contains(opcode))
                {
                    return _array[address % _array.Length];
                }
                if (_registers.TryGetValue(opcode, out byte[] register))
                {
                    return index < register.Length ? register[index] : (byte)0xFF;
                }
                switch (opcode)
                {
                    case 0x9F:
                    case 0xAF:
                        return index < _chip.Id.Length ? _chip.Id[index] : (byte)0xFF;
                    case 0x05:
                        return (byte)(_statusConfig[0] | _errors | (_writeEnabled ? WelBit : 0));
                    case 0x35:
                        return _statusConfig[1];
                    case 0x07:
                    case 0x15:
                        return _statusConfig[2];
                    case 0x33:
                        return _statusConfig[3];
                    case 0x16:
                        return _bankAddress;
                    case 0x65:
                        return AnyRegister(address);
                    case 0x4B:
                        return address < UniqueId.Length ? UniqueId[address] : _otp[address % _otp.Length];
                    case 0x48:
                        return _otp[address % _otp.Length];
                    case 0xE2:
                        return _ppb.TryGetValue(address - index, out byte ppb) ? ppb : (byte)0xFF;
                    case 0xE0:
                        return _dyb.TryGetValue(address - index, out byte dyb) ? dyb : (byte)0xFF;
                    default:
                        throw new NotSupportedException($"Simulated chip: read opcode 0x{opcode:X2} is not modelled");
                }
            }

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
                    case 0x17:
                        _bankAddress = data[0];
                        return;
                    case 0xB7:
                        _volatile[3] |= 0x80;
                        return;
                }

                if (!_writeEnabled)
                {
                    return;
                }
                _writeEnabled = false;
                if (ArrayPrograms.Contains(opcode))
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        _array[(address + i) % _array.Length] &= data[i];
                    }
                    return;
                }
                if (Registers.TryGetValue(opcode, out var register))
                {
                    byte[] value = _registers[register.Read];
                    for (int i = 0; i < Math.Min(data.Length, value.Length); i++)
                    {
                        value[i] = register.OneTime ? (byte)(value[i] & data[i]) : data[i];
                    }
                    return;
                }
                switch (opcode)
                {
                    case 0x01:
                        for (int i = 0; i < Math.Min(data.Length, _statusConfig.Length); i++)
                        {
                            _statusConfig[i] = (byte)(data[i] | (_statusConfig[i] & _oneTimeBits[i]));
                        }
                        _statusConfig[0] &= 0xFC;
                        break;
                    case 0x42:
                        if (OtpRegionLocked(address))
                        {
                            _errors |= ProgramErrorBit;
                            break;
                        }
                        for (int i = 0; i < data.Length; i++)
                        {
                            _otp[(address + i) % _otp.Length] &= data[i];
                        }
                        break;
                    case 0x71:
                        // A non-volatile register write also loads its volatile copy.
                        AnyRegister(address) = data[0];
                        AnyRegister(address | 0x800000) = data[0];
                        break;
                    case 0xE9:
                        _passwordUnlocked = data.SequenceEqual(_registers[0xE7]);
                        if (!_passwordUnlocked) _errors |= ProgramErrorBit;
                        break;
                    case 0xE3:
                        // The sector address comes in the address phase, or as the four register bytes.
                        if (ProtectionLocked) _errors |= ProgramErrorBit;
                        else _ppb[data.Length == 4 ? (long)data[0] << 24 | (long)data[1] << 16 | (long)data[2] << 8 | data[3] : address] = 0x00;
                        break;
                    case 0xE4:
                        if (ProtectionLocked) _errors |= EraseErrorBit;
                        else _ppb.Clear();
                        break;
                    case 0xE1:
                        _dyb[address] = data[0];
                        break;
                    default:
                        throw new NotSupportedException($"Simulated chip: write opcode 0x{opcode:X2} is not modelled");
                }
            }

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
                    case 0x21:
                    case 0xD8:
                    case 0xDC:
                        if (address >= _array.Length)
                        {
                            _errors |= EraseErrorBit;
                            break;
                        }
                        long size = opcode == 0x20 || opcode == 0x21 ? 0x1000 : sectorSize;
                        long start = address / size * size;
                        Array.Fill(_array, (byte)0xFF, (int)start, (int)Math.Min(size, _array.Length - start));
                        break;
                    case 0x44:
                        if (OtpRegionLocked(address))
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
            /// FL-L: CR1 bit 2 + n locks security region n (one-time, set only). FL-S: a cleared bit n of
            /// the lock bytes at 0x10 locks the 32-byte region n; region 0 holds the lock bytes themselves.
            /// FL-P: a cleared bit of a lock byte locks its group of 8 (0x100) or 16 bytes.
            /// </summary>
            private bool OtpRegionLocked(long address)
            {
                long offset = address % _otp.Length;
                if (_chip.Family == ChipFamily.FlL)
                {
                    return (_statusConfig[1] & (0x04 << (int)(offset / 0x100))) != 0;
                }
                if (_chip.Family == ChipFamily.FlP)
                {
                    (long first, long lockByte, long group) = offset switch
                    {
                        >= 0x102 and < 0x112 => (0x102L, 0x100L, 8L),
                        >= 0x114 and < 0x194 => (0x114L, 0x112L, 16L),
                        >= 0x194 and < 0x214 => (0x194L, 0x113L, 16L),
                        >= 0x216 and < 0x296 => (0x216L, 0x214L, 16L),
                        >= 0x296 and < 0x300 => (0x296L, 0x215L, 16L),
                        _ => (-1L, 0L, 1L),
                    };
                    return first >= 0 && (_otp[lockByte] & (1 << (int)((offset - first) / group))) == 0;
                }
                long region = offset / 32;
                return (_otp[0x10 + region / 8] & (1 << (int)(region % 8))) == 0;
            }
        }
    }
}
