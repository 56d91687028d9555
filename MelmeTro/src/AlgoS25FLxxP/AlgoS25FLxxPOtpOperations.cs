/*
 * Reads, programs, verifies and blank-checks the one-time-programmable (OTP) region of a serial
 * flash device through IAlgoApi special-memory commands. The write, verify and blank-check slice
 * operations share one address filter: they act only on addresses from 0x102 upward and skip
 * 0x112–0x113 and 0x214–0x215, which the lock-byte runner handles on its own. The write operation
 * programs one byte per command. The verify operation reads a slice back and compares it, and the
 * blank check reads the whole 0x100–0x3FF window to test each address's lock bit and erased value.
 * The read operation copies raw OTP bytes into slices, and AlgoS25FLxxPOtpLockBits programs,
 * verifies or reads the five lock bytes against values kept in the algorithm settings; the slice
 * operations treat SliceOffset as an absolute OTP address, and failures surface as ViperException.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;

namespace MelmeTro.AlgoS25FLxxP
{
    /// <summary>
    /// Slice operation that programs OTP data bytes. It writes each byte as it arrives in
    /// BeginWrite; the range and end hooks do nothing.
    /// </summary>
    [Serializable]
    public class OtpWriteOperation : IConsumeData, ISliceOperation, IOperation
    {
        private AlgoS25FLxxPAlgorithmSettings _parms;
        private AlgoApi.IAlgoApi _api;

        public string Name => "Program";
        public bool Optional => true;
        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool ModifiesDevice => true;
        /// <summary>
        /// Slice size follows OtpPageSize from the settings, so the settings object must be set
        /// before the host asks for it.
        /// </summary>
        public long SliceSize => _parms.OtpPageSize;
        public OtpWriteOperation(IAlgoApi api, AlgoS25FLxxPAlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            _enabled = true;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {}

        /// <summary>
        /// Programs every in-window address of the slice one byte at a time. A failing byte throws
        /// and leaves later bytes unwritten.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            // Slice-level filter: skips slices that end at or below 0x101, or that lie wholly
            // inside 0x112–0x113 or 0x214–0x215. Example: offset 0x112 with 2 slices ends at
            // 0x114, so neither end > 0x114 nor offset <= 0x111 holds and nothing is written.
            if(slice.SliceOffset + slice.NumberOfSlices > 0x102 &&
                    (slice.SliceOffset <= 0x111 || slice.SliceOffset + slice.NumberOfSlices > 0x114) &&
                    (slice.SliceOffset <= 0x213 || slice.SliceOffset + slice.NumberOfSlices > 0x216))
            {	
                Logger.Info("Slice Offset {0:X} Number of Slices {1:X}", slice.SliceOffset, slice.NumberOfSlices);
                // i is the absolute OTP address. It walks from SliceOffset to SliceOffset +
                // NumberOfSlices - 1.
                for(uint i = (uint)slice.SliceOffset; i < (slice.NumberOfSlices + slice.SliceOffset); i++)
                {
                    // cur indexes slice.Data. Example: offset 0x110 with 6 slices writes 0x110,
                    // 0x111, 0x114 and 0x115 from Data[0], Data[1], Data[4] and Data[5], and skips
                    // 0x112 and 0x113.
                    uint cur = i - (uint)slice.SliceOffset;
                    // Per-address form of the slice filter. Addresses below 0x102 and the
                    // lock-byte addresses 0x112, 0x113, 0x214 and 0x215 are skipped.
                    if(i >= 0x102 && (i <= 0x111 || i >= 0x114) && (i <= 0x213 || i >= 0x216))
                    {
                        uint SR1;
                    // Command 0x06 is sent before every byte; the message below names it the write
                    // enable. A true result is only logged, and the write goes ahead anyway.
                    if (_api.SendCommand(out SR1, 0x06, 0, 0, 8))
                    {
                        System.Console.WriteLine("Write Enable Command Failed Status Value = {0}", SR1);
                    }
                    // Single-byte write, with the command bytes built from opcode 0x42 and the
                    // absolute address i.
                    var res = _api.WriteSpecialMemory(AlgoS25FLxxPOtp.GetCommandByteArray(0x42, i), new byte[] {slice.Data[cur]}, 10, 8);
                    // Stops the whole operation on the first failed byte and reports the address
                    // and the device status.
                    if (res.Fail)
                        throw new ViperExceptions.ViperException(ErrorCodes.ProgramOtpFail, $" Failed to write OTP Byte {i:X} - Status:0x{res.ResponseValue:X8} - {res.ResponseString}  ");
                    Logger.Info("Otp Write Operation with command byte array {0} with data {1:X}", _api.CreateStringFromBuffer("", AlgoS25FLxxPOtp.GetCommandByteArray(0x42, i)), slice.Data[cur]);
                    }
                }
            }
        }

        public void EndWrite(IMultiSlice slice)
        {}
        public void EndRange()
        {}

        /// <summary>
        /// Validate and Test report nothing and always return false.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public string Get(string msg)
        {
            return null;
        }
        public string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// Slice operation that compares OTP contents against the expected slice data without changing
    /// the device.
    /// </summary>
    [Serializable]
    public class OtpVerifyOperation : IConsumeDataV3, ISliceOperation
    {
        private AlgoS25FLxxPAlgorithmSettings _parms;
        private AlgoApi.IAlgoApi _api;

        public bool Optional => true;
        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public string Name => "Verify";
        public bool ModifiesDevice => false;
        public long SliceSize => _parms.OtpPageSize;
        public OtpVerifyOperation(AlgoApi.IAlgoApi api, AlgoS25FLxxPAlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            _enabled = true;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {}

        /// <summary>
        /// Reads the whole slice in one call and throws on the first in-window mismatch. Slices
        /// rejected by the shared filter are not read at all.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            if(slice.SliceOffset + slice.NumberOfSlices > 0x102 &&
                    (slice.SliceOffset <= 0x111 || slice.SliceOffset + slice.NumberOfSlices > 0x114) &&
                    (slice.SliceOffset <= 0x213 || slice.SliceOffset + slice.NumberOfSlices > 0x216))
            {	               
                // A single read of NumberOfSlices bytes, with the command built from opcode 0x4B
                // and the slice's starting address.
                byte[] otp_data = _api.ReadSpecialMemory(AlgoS25FLxxPOtp.GetCommandByteArray(0x4B, (uint)slice.SliceOffset, true),
                                                         (uint)slice.NumberOfSlices, 10, 8,1 ).ResponseData;
                // The loop bound is the length of the returned buffer, so a shorter response
                // checks fewer bytes.
                for(uint i=0; i<otp_data.Length; i++)
                {
                    uint addr = (uint)(i + slice.SliceOffset);
                if(addr >= 0x102 && (addr <= 0x111 || addr >= 0x114) && (addr <= 0x213 || addr >= 0x216))
                {               
                    // otp_data and slice.Data share the same index i. Address addr maps to index
                    // addr - SliceOffset.
                    if (otp_data[i] != slice.Data[i])
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.Otp_Verify, $"Otp - Verify - Address: {addr:X} - Expected:{slice.Data[i]:X} Actual:{otp_data[i]:X}");
                    }
                }
                }
            }
        }
        public void EndWrite(IMultiSlice slice)
        {}
        public void EndRange()
        {}

        public void EndRange(int[] rangeCrcs)
        {}

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// Blank check for the OTP region. For each in-window address it fails if the guarding lock bit
    /// is cleared or the byte is not 0xFF.
    /// </summary>
    [Serializable]
    public class OtpBlankCheckOperation : IRepeatDataV3, ISliceOperation
    {
        private byte[] _buffer;
        private AlgoS25FLxxPAlgorithmSettings _parms;
        private AlgoApi.IAlgoApi _api;

        public bool Optional => true;
        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => _enabled = value; }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public string Name => "Blank Check Otp Region";
        public bool ModifiesDevice => false;
        public long SliceSize => _parms.OtpPageSize;
        /// <summary>
        /// Both setters discard the value. RepeatLength always reports OtpPageSize, and RepeatData
        /// always returns the 0xFF buffer built in the constructor.
        /// </summary>
        public long RepeatLength { get => _parms.OtpPageSize; set { } }
        public byte[] RepeatData { get => _buffer; set { } }

        public OtpBlankCheckOperation(AlgoApi.IAlgoApi api, AlgoS25FLxxPAlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            _enabled = true;
            // The repeat pattern is one page of 0xFF, the erased value the blank check expects.
            _buffer = new byte[_parms.OtpPageSize];
            for (var i = 0; i < _parms.OtpPageSize; i++)
            {
                _buffer[i] = 0xFF;
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {}

        public void BeginWrite(IMultiSlice slice)
        {
            // Structure the address range check to only check the Otp region
            if(slice.SliceOffset + slice.NumberOfSlices > 0x102 &&
                    (slice.SliceOffset <= 0x111 || slice.SliceOffset + slice.NumberOfSlices > 0x114) &&
                    (slice.SliceOffset <= 0x213 || slice.SliceOffset + slice.NumberOfSlices > 0x216))
            {
                // Reads 0x300 bytes starting at 0x100, so tmp_buffer covers 0x100–0x3FF. The lock
                // bytes and any data address in that span are reached by subtracting 0x100.
                byte[] tmp_buffer = _api.ReadSpecialMemory(AlgoS25FLxxPOtp.GetCommandByteArray(0x4B, 0x100, true), 0x300, 10, 8, 1).ResponseData;
                // i is the buffer index, not the address. It runs from SliceOffset - 0x100, so
                // SliceOffset must be at least 0x100 for the uint arithmetic to hold.
                for(uint i = (uint)(slice.SliceOffset - 0x100); i < slice.SliceOffset - 0x100 + slice.NumberOfSlices; i++)
                {
                    // The buffer starts at address 0x100
                    var addr = i + 0x100;
                    if(addr >= 0x102 && (addr <= 0x111 || addr >= 0x114) && (addr <= 0x213 || addr >= 0x216))
                    {
                        // For each address, we need to check that its associated lock byte is unset before performing the programming of the value 
                        var lba = GetAddressOfLockByte(addr);
                        // Example: address 0x150 uses lock byte 0x112, and (0x150 - 0x114) / 16 =
                        // 3, so bit 3 of that byte guards it.
                        var lbb = GetBitOfLockByte(lba, addr);
                        // A cleared lock bit counts as locked and fails the check before the data
                        // byte is looked at.
                        if((tmp_buffer[lba-0x100] & (1 << (int)lbb)) == 0)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckFailed, $"Lock bit set for Otp region at address 0x{addr:X}, Lock byte address: 0x{lba:X}, Lock bit index: {lbb}, Lock byte value: 0x{tmp_buffer[lba-0x100]:X}");
                        }

                        // Any value other than 0xFF means the byte is already programmed.
                        if(tmp_buffer[i] != 0xff)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckFailed, $"Otp Region - BlankCheck - Address: 0x{addr:X} Expected: 0xFF Actual: 0x{tmp_buffer[i]:X}");
                        }
                    // Otherwise, no lock bit is set and the programming may proceed
                    }
                }
            }
        }

        /// <summary>
        /// Maps a data address to its lock byte. The five groups are 0x102–0x111, 0x114–0x193,
        /// 0x194–0x213, 0x216–0x295 and 0x296–0x2FF; any other address, including the lock bytes
        /// themselves, throws.
        /// </summary>
        private uint GetAddressOfLockByte(uint byteAddress)
        {
            if(byteAddress >= 0x102 && byteAddress < 0x112) {
                return 0x100;
            } else if(byteAddress >= 0x114 && byteAddress < 0x194) {
                return 0x112;
            } else if(byteAddress >= 0x194 && byteAddress < 0x214) {
                return 0x113;
            } else if(byteAddress >= 0x216 && byteAddress < 0x296) {
                return 0x214;
            } else if(byteAddress >= 0x296 && byteAddress < 0x300) {
                return 0x215;
            } else {
                throw new ArgumentOutOfRangeException(nameof(byteAddress));
            }
        }
        
        /// <summary>
        /// Returns the bit index inside the lock byte. The four larger groups use one bit per 16
        /// bytes, so 0x114–0x123 is bit 0 of 0x112 and 0x184–0x193 is bit 7.
        /// </summary>
        private uint GetBitOfLockByte(uint lba, uint byteAddress)
        {
            if(lba == 0x100) {
                // Lock byte 0x100 guards only 16 bytes with two bits: 0x102–0x109 use bit 0 and
                // 0x10A–0x111 use bit 1.
                return byteAddress < 0x10A ? (uint)0 : 1;
            } else if(lba == 0x112) {
                // Group 0x296–0x2FF is 106 bytes long, so lock byte 0x215 uses bits 0 to 6 and bit
                // 7 guards none of them.
                return (byteAddress - 0x114) / 16;
            } else if(lba == 0x113) {
                return (byteAddress - 0x194) / 16;
            } else if(lba == 0x214) {
                return (byteAddress - 0x216) / 16;
            } else if(lba == 0x215) {
                return (byteAddress - 0x296) / 16;
            } else {
                throw new ArgumentOutOfRangeException(nameof(lba));
            }
        }
        
        public void EndWrite(IMultiSlice slice)
        {}
        public void EndRange()
        {}

        public void EndRange(int[] rangeCrcs)
        {}

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public string Get(string msg)
        {
            return null;
        }
        public string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// Produces OTP data by reading the device directly into each slice.
    /// </summary>
    [Serializable]
    internal class OtpReadOperation : IProduceData
    {
        // Private Data Members
        private AlgoApi.IAlgoApi _api;
        private AlgoS25FLxxPAlgorithmSettings _parms;
        private IMemoryRegion _currentRegion;
        private long _pageSize;
        private uint _startOffset;

        #region Logger
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        #endregion

        public OtpReadOperation(AlgoApi.IAlgoApi api, AlgoS25FLxxPAlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
            _pageSize = _parms.OtpPageSize;
            Enabled = true;
        }

        /// <summary>
        /// Fills exactly dataSlice.Length bytes and then resets the command interface. The response
        /// must hold at least that many bytes, or Array.Copy throws.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            // SliceOffset is the absolute OTP address, as in the other operations.
            byte[] reqByteCommand = AlgoS25FLxxPOtp.GetCommandByteArray(0x4B, (uint)dataSlice.SliceOffset, true);
            Array.Copy(_api.ReadSpecialMemory(reqByteCommand, (uint)dataSlice.Length, 10,8,1 ).ResponseData, 0,dataSlice.Data,0,dataSlice.Length);
            // Resets the command interface after every slice read, so each Read starts from the
            // same interface state.
            _api.ResetCommandInterface();
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Stores the range's starting byte offset. Example: slice index 2 with a 16-byte page
            // gives 32.
            _startOffset = (uint)(startSliceIndex*_parms.OtpPageSize);
        }

        public void EndRange()
        {
        }

        public long SliceSize { get => _pageSize; set => _pageSize = value; }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional => true;
        public bool Enabled { get; set; }

        public string Name => "Read Otp Region";
        public bool ModifiesDevice => false;


        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public string Get(string msg)
        {
            return null;
        }
        public string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// Handles the five OTP lock bytes as one settings group. The job operation in the settings
    /// selects program, verify or read.
    /// </summary>
    [Serializable]
    public class AlgoS25FLxxPOtpLockBits : IRun
    {
        private AlgoApi.IAlgoApi _api;
        private AlgoS25FLxxPAlgorithmSettings _parms;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional => true;
        public string Name => "Otp Region Settings";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        public AlgoS25FLxxPOtpLockBits(AlgoApi.IAlgoApi api, AlgoS25FLxxPAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            Enabled = true;
        }

        /// <summary>
        /// Program writes all five bytes and then reads them back, so a bad value fails the run.
        /// Job operations other than Program, Verify and Read do nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case AlgoApi.JobOperation.Program:
                    ProgramLockBytes();
                    VerifyLockBytes();
                    break;
                case AlgoApi.JobOperation.Verify:
                    VerifyLockBytes();
                    break;
                case AlgoApi.JobOperation.Read:
                    // Read stores each device value back into the settings, where a later Verify
                    // or Program would use it as the expected value.
                    _parms.Ref.Otp.OtpLockBits0X100.Value = ReadLockByte(0x100);
                    _parms.Ref.Otp.OtpLockBits0X112.Value = ReadLockByte(0x112);
                    _parms.Ref.Otp.OtpLockBits0X113.Value = ReadLockByte(0x113);
                    _parms.Ref.Otp.OtpLockBits0X214.Value = ReadLockByte(0x214);
                    _parms.Ref.Otp.OtpLockBits0X215.Value = ReadLockByte(0x215);

                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x100, _parms.Ref.Otp.OtpLockBits0X100.Value);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x112, _parms.Ref.Otp.OtpLockBits0X112.Value);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x113, _parms.Ref.Otp.OtpLockBits0X113.Value);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x214, _parms.Ref.Otp.OtpLockBits0X214.Value);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x215, _parms.Ref.Otp.OtpLockBits0X215.Value);
                    break;
            }
        }


        /// <summary>
        /// Checks the lock bytes in address order and stops at the first mismatch, so later bytes
        /// are not reported. The settings values are truncated to a byte before comparison.
        /// </summary>
        private void VerifyLockBytes()
        {
            var lb = ReadLockByte(0x100);
            if (lb != (byte)_parms.Ref.Otp.OtpLockBits0X100.Value)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.LockByteVerify, $"Lock Byte at Address 0x{0x100:X}, Bit:[7-0] - Expected:0x{_parms.Ref.Otp.OtpLockBits0X100.Value:X} - Actual:0x{lb:X} ");
            }
            lb = ReadLockByte(0x112);
            if (lb != (byte)_parms.Ref.Otp.OtpLockBits0X112.Value)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.LockByteVerify, $"Lock Byte at Address 0x{0x112:X}, Bit:[7-0] - Expected:0x{_parms.Ref.Otp.OtpLockBits0X112.Value:X} - Actual:0x{lb:X} ");
            }
            lb = ReadLockByte(0x113);
            if (lb != (byte)_parms.Ref.Otp.OtpLockBits0X113.Value)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.LockByteVerify, $"Lock Byte at Address 0x{0x113:X}, Bit:[7-0] - Expected:0x{_parms.Ref.Otp.OtpLockBits0X113.Value:X} - Actual:0x{lb:X} ");
            }
            lb = ReadLockByte(0x214);
            if (lb != (byte)_parms.Ref.Otp.OtpLockBits0X214.Value)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.LockByteVerify, $"Lock Byte at Address 0x{0x214:X}, Bit:[7-0] - Expected:0x{_parms.Ref.Otp.OtpLockBits0X214.Value:X} - Actual:0x{lb:X} ");
            }
            lb = ReadLockByte(0x215);
            if (lb != (byte)_parms.Ref.Otp.OtpLockBits0X215.Value)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.LockByteVerify, $"Lock Byte at Address 0x{0x215:X}, Bit:[7-0] - Expected:0x{_parms.Ref.Otp.OtpLockBits0X215.Value:X} - Actual:0x{lb:X} ");
            }
        }

        /// <summary>
        /// Programs the bytes in the order 0x100, 0x112, 0x113, 0x214, 0x215. A failure throws and
        /// skips the remaining bytes and the verify.
        /// </summary>
        private void ProgramLockBytes()
        {
            ProgramLockByte(0x100, new byte[]{(byte)_parms.Ref.Otp.OtpLockBits0X100.Value});
            ProgramLockByte(0x112, new byte[]{(byte)_parms.Ref.Otp.OtpLockBits0X112.Value});
            ProgramLockByte(0x113, new byte[]{(byte)_parms.Ref.Otp.OtpLockBits0X113.Value});
            ProgramLockByte(0x214, new byte[]{(byte)_parms.Ref.Otp.OtpLockBits0X214.Value});
            ProgramLockByte(0x215, new byte[]{(byte)_parms.Ref.Otp.OtpLockBits0X215.Value});
        }

        /// <summary>
        /// Sends the same 0x06 command as the data write, then writes one byte with opcode 0x42 at
        /// the lock-byte address. A true SendCommand result is only printed to the console.
        /// </summary>
        private void ProgramLockByte(uint lba, byte[] lbd)
        {
            byte[] reqByteCommand = AlgoS25FLxxPOtp.GetCommandByteArray(0x42, lba);
            uint SR1;
            if (_api.SendCommand(out SR1, 0x06, 0, 0, 8))
            {
                System.Console.WriteLine("Write Enable Command Failed Status Value = {0}", SR1);
            }

            // As in the data write, a failed lock-byte write throws here, before any verify.
            AlgoApi.spiApiResponse res = _api.WriteSpecialMemory(reqByteCommand, lbd, 4, 8);

            if (res.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.LockByteWrite, $" Failed to write OTP Lock Byte {lba:X} - Status:0x{res.ResponseValue:X8} - {res.ResponseString}  ");
            }
        }

        private byte ReadLockByte(uint lba)
        {
            byte[] reqByteCommand = AlgoS25FLxxPOtp.GetCommandByteArray(0x4B, lba, true);
            // Reads a single byte with opcode 0x4B and returns element 0, so an empty response
            // throws IndexOutOfRangeException.
            return _api.ReadSpecialMemory(reqByteCommand, 1, 4, 8, 1).ResponseData[0];
        }

        /// <summary>
        /// Returns true when the settings are invalid and adds one DriverValidationError with code
        /// 200 per bad byte. Checks run only when lock-bit programming is enabled.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Validate also switches the operation on or off from OtpLockBitProgrammingEnabled, so
            // it must run before Run for that setting to take effect.
            Enabled = _parms.Ref.Otp.OtpLockBitProgrammingEnabled;
            var invalid = false;
            if (Enabled)
            {
                // Bits 0xFC of lock byte 0x100 must all be 1. Example: 0xFE passes, but 0xF8 fails
                // because bit 2 is 0.
                if (((byte)_parms.Ref.Otp.OtpLockBits0X100.Value & 0xFC) != 0xFC)
                {
                    errors.Add(new DriverValidationError(200,$"Invalid value in Otp Lock Byte 0x100 - Value:0x{(byte)_parms.Ref.Otp.OtpLockBits0X100.Value:X2} - Reserved bits :0x{0xFC:X2} " ));
                    invalid=true;
                }
                // Bit 7 of lock byte 0x215 must be 1. That is the bit with no data group under it,
                // as GetBitOfLockByte shows.
                if (((byte)_parms.Ref.Otp.OtpLockBits0X215.Value & 0x80) != 0x80)
                {
                    errors.Add(new DriverValidationError(200, $"Invalid value in Otp Lock Byte 0x215 - Value:0x{(byte)_parms.Ref.Otp.OtpLockBits0X215.Value:X2} - Reserved bits :0x{0x80:X2} "));
                    invalid=true;
                }
            }
            // Both reserved-bit checks run before returning, so one call can report both errors.
            return invalid;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
    }
}
