/*
 * Provides the device operations for this flash part's secure silicon (OTP) region and the steps
 * that set up its protection. Three data operations work one page at a time over an IMultiSlice.
 * The read operation fills the slice from the device, the verify operation compares device pages
 * with the slice contents, and the blank check compares device pages with an all-0xFF page. Each
 * page is read with one ReadDataFifo call at address (page index + SliceOffset) × OtpPageSize. Two
 * run operations handle protection: one reads, writes if needed and verifies four region lock
 * bytes at device address 0x10, and one may send the password and then clears protection bits.
 * Every failure is thrown as a ViperException, with different error codes for communication faults
 * and content mismatches.
 */
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoApi;
using MelmeTro.AlgoS25FLxxS;
using AlgoFoundation;

namespace MelmeTro.AlgoS25FL512S
{
    /// <summary>
    /// Compares device pages with the data held in each slice. The work is done in BeginWrite;
    /// EndWrite is empty.
    /// </summary>
    [Serializable]
    public class SsrVerifyOperation : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Command used for every page read. It is supplied by the caller and kept unchanged.
        /// </summary>
        private SQspiCommandParameters _readCommand;
        private bool _enabled = true;
        AlgoS25FL512SAlgorithmSettings _parms;
        IAlgoFpgaV04 _api;
        /// <summary>
        /// Scratch page reused for each comparison. It is sized once to OtpPageSize, so each
        /// Array.Copy overwrites it fully and no bytes are left over from the previous page.
        /// </summary>
        private byte[] ExpectedBuffer;

        public SsrVerifyOperation(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {

            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            ExpectedBuffer = new byte[_parms.OtpPageSize];
            _enabled = true;
        }

        public bool Optional { get { return true; } }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }

        }

        public string Name { get { return "Verify"; } }

        public bool ModifiesDevice { get { return false; } }

        /// <summary>
        /// Nothing is kept per range, because addresses come from each slice's own SliceOffset.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex) 
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // When the slice starts at offset 0, realIdx starts at 1, so page 0 of the slice is
            // neither read nor compared. With SliceOffset 3, every page is checked, starting at
            // device page 3.
            uint realIdx = 0;
            if (slice.SliceOffset==0)
                realIdx++;

            // The loop stops at the slice's page count, so with slice offset 0 and one page
            // nothing is read.
            while (realIdx < slice.NumberOfSlices)
            {
                // The device address adds the slice offset to the relative page index. For
                // example, with a 256-byte page, realIdx 2 and SliceOffset 4 give (2 + 4) × 256 =
                // 0x600.
                uint addr = (uint)((realIdx + slice.SliceOffset) * _parms.OtpPageSize);
                byte[] data;
                var transaction = _api.ReadDataFifo(_readCommand, addr, 1, (uint)_parms.OtpPageSize, out data);
                // Fail is checked before the length, so a failed transfer is reported as a read
                // error even if it returned data.
                if (transaction.Fail)
                    throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Read OTP Error !!! ");

                // A reply of the wrong length is rejected here. Otherwise SequenceEqual would see
                // unequal lengths and report a content mismatch instead of a communication error.
                if (data.Length != (_parms.OtpPageSize))
                    throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Read OTP Error - unexpected data length from device - {data.Length} !!! ");                    

                // The expected page is taken from slice.Data at the relative index realIdx × page
                // size, without the slice offset, while the device address above includes it.
                System.Array.Copy(slice.Data, realIdx * _parms.OtpPageSize, ExpectedBuffer, 0, _parms.OtpPageSize);
                // On a mismatch, both full pages are logged before the throw. The exception text
                // only points to the log, and it uses DeviceInProtected rather than a
                // communication code.
                if (!data.SequenceEqual(ExpectedBuffer))
                {
                    Logger.Info(_api.CreateStringFromBuffer( "Expected OTP data: ", ExpectedBuffer));
                    Logger.Info(_api.CreateStringFromBuffer("Actual   OTP data: ", data));
                    throw new ViperException(ErrorCodes.DeviceInProtected, "OTP Memory - Check Log for more info.");
                }                
                realIdx++;
            }
        }

        public void EndWrite(IMultiSlice slice) { }

        public void EndRange() { }
        /// <summary>
        /// Reports no validation errors and adds nothing to the collection.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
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

        public void EndRange(int[] rangeCrcs)
        {
        }

        /// <summary>
        /// One slice is one OTP page, which matches the single-page reads in BeginWrite.
        /// </summary>
        public long SliceSize
        {
            get { return _parms.OtpPageSize; }
        }

    }

    /// <summary>
    /// Checks that the secure region pages read back as all 0xFF. The check runs in EndWrite, and
    /// BeginWrite is empty.
    /// </summary>
    [Serializable]
    public class SsrBlankCheckOperation : IRepeatDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SQspiCommandParameters _readCommand;
        private bool _enabled = true;
        /// <summary>
        /// The all-0xFF reference page. It is filled once in the constructor and also returned as
        /// RepeatData.
        /// </summary>
        private byte[] _buffer;
        AlgoS25FL512SAlgorithmSettings _parms;
        IAlgoFpgaV04 _api;

        public SsrBlankCheckOperation(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _enabled = true;
            _buffer = new byte[_parms.OtpPageSize];

            // Every byte is set to 0xFF, so a blank page must match this buffer byte for byte.
            for (var i = 0; i < _parms.OtpPageSize; i++)
            {
                _buffer[i] = 0xFF;
            }

        }

        public bool Optional { get { return true; } }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }

        }

        public string Name { get { return "Blank Check Secure Silicon Region"; } }

        public bool ModifiesDevice { get { return false; } }

        public void BeginRange(IMemoryRegion region, long startSliceIndex) { }

        public void BeginWrite(IMultiSlice slice) { }

        public void EndWrite(IMultiSlice slice)
        {
            uint realIdx = 0;
            // As in verify, a slice starting at offset 0 skips its first page. The loop then runs
            // from realIdx 1 up to NumberOfSlices − 1.
            if (slice.SliceOffset == 0)
                realIdx++;

            while (realIdx < slice.NumberOfSlices)
            {
                // Same address rule as verify. For example, with a 256-byte page, realIdx 1 and
                // SliceOffset 0 give address 0x100.
                uint addr = (uint)((realIdx + slice.SliceOffset) * _parms.OtpPageSize);
                byte[] data;

                var transaction = _api.ReadDataFifo(_readCommand, addr, 1, (uint)(_parms.OtpPageSize), out data);
                if (transaction.Fail)
                    throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Read OTP Error at page {realIdx} - Address 0x{addr:X8}");

                if(data.Length != (_parms.OtpPageSize))
                    throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Read OTP Error - unexpected data length from device - {data.Length} !!! ");

                // Any byte that is not 0xFF fails the whole page. The mismatch is thrown as
                // OptionBytesTest after both pages are logged.
                if (!data.SequenceEqual(_buffer))
                {
                    Logger.Info(_api.CreateStringFromBuffer("Expected OTP data: ", _buffer));
                    Logger.Info(_api.CreateStringFromBuffer("Actual   OTP data: ", data));
                    throw new ViperException(ErrorCodes.OptionBytesTest, "OTP Memory - Check Log for more info.");
                }

                realIdx++;
            }

        }

        public void EndRange() { }
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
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

        public void EndRange(int[] rangeCrcs)
        {
        }

        public long SliceSize
        {
            get { return _parms.OtpPageSize; }
        }

        /// <summary>
        /// Always one page long. The setter discards any assigned value.
        /// </summary>
        public long RepeatLength
        {
            get
            {
                return _parms.OtpPageSize;
            }
            set
            {
            }
        }

        /// <summary>
        /// Always returns the 0xFF page built in the constructor. Assignments are ignored, so
        /// callers that change this array's contents also change what the blank check expects.
        /// </summary>
        public byte[] RepeatData
        {
            get
            {
                return _buffer;
            }
            set
            {
            }
        }
    }

    /// <summary>
    /// Fills each slice with device data page by page. Unlike verify and blank check, it does not
    /// skip page 0 when SliceOffset is 0.
    /// </summary>
    [Serializable]
    internal class SsrReadOperation : IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        IAlgoFpgaV04 _api;
        AlgoS25FL512SAlgorithmSettings _parms;
        IMemoryRegion _currentRegion;
        SQspiCommandParameters _readCommand;
        /// <summary>
        /// Starts as OtpPageSize and is only reported through SliceSize. Read computes its sizes
        /// and addresses from _parms.OtpPageSize instead.
        /// </summary>
        long _pageSize;
        /// <summary>
        /// Set by BeginRange and used only in the log line in Read.
        /// </summary>
        uint _startOffset;

        public SsrReadOperation(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _api = api;
            _parms = parameters;
            _pageSize = _parms.OtpPageSize;
            _readCommand = readCommand;
            Enabled = true;
        }

        /// <summary>
        /// For each page i, reads one OtpPageSize page at device address (i + SliceOffset) ×
        /// OtpPageSize and copies it to slice offset i × OtpPageSize.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  ****   OtpReadOperation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _parms.OtpPageSize);
            Logger.Info("   DUT{0}  ****   OtpReadOperation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            for (uint i = 0; i < dataSlice.NumberOfSlices; i++)
            {
                // index is the offset into the slice buffer; the device address adds the slice
                // offset. _startOffset is used only in the log line.
                var index = (uint)(i * _parms.OtpPageSize);
                byte[] buffer;
                // With a 256-byte page, i 1 and SliceOffset 2 read device address 0x300 into slice
                // offset 0x100.
                var transaction = _api.ReadDataFifo(_readCommand, (uint)((i + dataSlice.SliceOffset) * _parms.OtpPageSize), 1, (uint)_parms.OtpPageSize, out buffer);
                // The length is checked before the Fail flag. A failed transfer with a page-sized
                // reply therefore reaches the second branch, and a reply of the wrong length is
                // always reported as a length error.
                if (buffer.Length != (_parms.OtpPageSize))
                    throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Read OTP Error - unexpected data length from device - {buffer.Length} !!! ");
                else if (transaction.Fail)
                    throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Read OTP Error !!! ");
                // The slice buffer must hold NumberOfSlices × OtpPageSize bytes, or Array.Copy
                // throws on the last pages.
                Array.Copy(buffer, 0, dataSlice.Data, index, _parms.OtpPageSize);
                // The command interface is reset after each successful page. When a page throws,
                // the reset for that page is not reached.
                _api.ResetCommandInterface();
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex) 
        {
            _currentRegion = region;
            // Example: startSliceIndex 2 with a 0x100 page gives a start offset of 0x200.
            _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
        }

        public void EndRange() { }

        #region IProduceDataOperation Members
        public long SliceSize
        {
            get { return _pageSize; }
            // The setter changes only the reported size, not the read length.
            set { _pageSize = value; }
        }

        #endregion

        #region IOperation Members

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional { get { return true; } }

        /// <summary>
        /// Set to true in the constructor.
        /// </summary>
        public bool Enabled { get; set; }

        public string Name { get { return "Read Secure Silicon Region"; } }

        public bool ModifiesDevice { get { return false; } }

        public virtual bool Test(Collection<DriverValidationError> errors)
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
        #endregion
    }

    /// <summary>
    /// Programs, verifies or logs the four region lock bytes at device address 0x10, depending on
    /// the job operation. The bytes come from the four configurable properties.
    /// </summary>
    [Serializable]
    public class AlgoS25FL512SSsrLockBits : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoS25FLxxSData _dataHelper;
        private IAlgoFpgaV04 _api;
        AlgoS25FL512SAlgorithmSettings _parms;
        /// <summary>
        /// Rebuilt from the four properties on every Run, and null before the first Run.
        /// VerifyLockBytes compares against it.
        /// </summary>
        public byte[] _regionBytes;

        public bool Optional { get { return true; } }

        [Configurable("Secure Silicon Region Locking Bits - Enable",
            ConfigurationAccess.ReadWrite,
            "Enables the Secure Silicon Region Locking Bits Operation")]
        public bool Enabled { get; set; }

        public string Name { get { return "Secure Silicon Region Locking Bits"; } }

        /// <summary>
        /// The four lock-byte properties are packed in order 0x10 to 0x13, so this one is element 0
        /// of _regionBytes and is compared with the first byte read back.
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x10 (Region 7 - 0): ",
        ConfigurationAccess.All,
        "Bit7 will lock Region 7, Bit6 - Region 6 ... Bit0 will lock Region 0",
        ConfigurationPresentation.HexString)]
        [DependentConfigurable("Secure Silicon Region Locking Bits - Enable", Condition.EqualTo, true)]
        public byte RegionLockBits0X10 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x11 (Region 15 - 8): ",
        ConfigurationAccess.All,
        "Bit7 will lock Region 15, Bit6 - Region 14 ... Bit0 will lock Region 8",
        ConfigurationPresentation.HexString)]
        [DependentConfigurable("Secure Silicon Region Locking Bits - Enable", Condition.EqualTo, true)]
        public byte RegionLockBits0X11 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x12 (Region 23 - 16): ",
        ConfigurationAccess.All,
        "Bit7 will lock Region 23, Bit6 - Region 22 ... Bit0 will lock Region 16",
        ConfigurationPresentation.HexString)]
        [DependentConfigurable("Secure Silicon Region Locking Bits - Enable", Condition.EqualTo, true)]
        public byte RegionLockBits0X12 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x13 (Region 31 - 24): ",
        ConfigurationAccess.All,
        "Bit7 will lock Region 31, Bit6 - Region 30 ... Bit0 will lock Region 24",
        ConfigurationPresentation.HexString)]
        [DependentConfigurable("Secure Silicon Region Locking Bits - Enable", Condition.EqualTo, true)]
        public byte RegionLockBits0X13 { get; set; }

        public bool ModifiesDevice { get { return true; } }

        public AlgoS25FL512SSsrLockBits(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            // Every lock byte defaults to 0xFF until configuration assigns another value.
            RegionLockBits0X10 = 0xFF;
            RegionLockBits0X11 = 0xFF;
            RegionLockBits0X12 = 0xFF;
            RegionLockBits0X13 = 0xFF;
        }
        public void Run()
        {
            // Built before the switch so that both the write and VerifyLockBytes use the current
            // property values.
            _regionBytes = new byte[] { RegionLockBits0X10, RegionLockBits0X11, RegionLockBits0X12, RegionLockBits0X13 };

            // Job operations other than Program, Verify and Read do nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        var readCommand = new SQspiCommandParameters("Read Region Lock Bits",
                                                                                   0x4B,
                                                                                   1,
                                                                                   1,
                                                                                   1,
                                                                                   3,
                                                                                   0,
                                                                                   8);

                        byte[] deviceLockingBytes;
                        // Reads four bytes starting at 0x10, the same range the write below
                        // covers.
                        var command = _api.ReadDataFifo(readCommand, 0x10, 1, 0x04, out deviceLockingBytes);

                        if (command.Fail)
                        {
                            throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Fail to Read Region Lock Bits (0x10-0x13) - {command.ResponseString} - {command.ResponseValue}");
                        }

                        // Only the first four bytes of the reply are compared. A shorter reply
                        // throws IndexOutOfRangeException here rather than a ViperException.
                        if (!new[] { deviceLockingBytes[0], deviceLockingBytes[1], deviceLockingBytes[2], deviceLockingBytes[3] }.SequenceEqual(_regionBytes))
                        {
                            var writeCommand = new SQspiCommandParameters("Write Region Lock Bits",
                                                      0x42,
                                                      1,
                                                      1,
                                                      1,
                                                      3,
                                                      0,
                                                      0,
                                                      5,
                                                      6,
                                                      0xFE,
                                                      0,
                                                      0xFF);

                            // Writes only when the device bytes differ from the configured ones,
                            // so a device that already matches gets no write.
                            var txn = _api.WriteCmdFifoData(writeCommand, 0x10, _regionBytes, true, true);

                            if (txn.Fail)
                            {
                                throw new ViperException(ErrorCodes.DeviceNotProgrammed, $"Fail to Write Region Lock Bits (0x10-0x13) - {txn.ResponseString} - {txn.ResponseValue}");
                            }
                        }
                        // Verification follows in both cases, whether or not a write was sent.
                        VerifyLockBytes();
                    }
                    break;
                case JobOperation.Verify:
                    {
                        // Verify compares the device with _regionBytes, which Run has just built.
                        VerifyLockBytes();
                    }
                    break;
                // Read only logs the current lock bytes. It never fails on their values.
                case JobOperation.Read:
                    {
                        var readCommand = new SQspiCommandParameters("Read Region Lock Bits",
                                                                                   0x4B,
                                                                                   1,
                                                                                   1,
                                                                                   1,
                                                                                   3,
                                                                                   0,
                                                                                   8);

                        byte[] deviceLockingBytes;
                        var command = _api.ReadDataFifo(readCommand, 0x10, 1, 0x04, out deviceLockingBytes);

                        if (command.Fail)
                        {
                            throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Fail to Read Region Lock Bits (0x10-0x13) - {command.ResponseString} - {command.ResponseValue}");
                        }

                        // Logs each byte as two hex digits, for example FF 0F 00 FF.
                        Logger.Info($"Secure Silicon Region Locking Bits (0x10-0x13): {deviceLockingBytes[0]:X2} {deviceLockingBytes[1]:X2} {deviceLockingBytes[2]:X2} {deviceLockingBytes[3]:X2}");
                    }
                    break;
                default:
                    break;
                    
            }
        }

        /// <summary>
        /// Re-reads the four lock bytes and compares them with _regionBytes, so Run must build
        /// _regionBytes first. It is called only from Run.
        /// </summary>
        private void VerifyLockBytes()
        {
            var readCommand = new SQspiCommandParameters("Read Region Lock Bits",
                                                                      0x4B,
                                                                      1,
                                                                      1,
                                                                      1,
                                                                      3,
                                                                      0,
                                                                      8);

            byte[] deviceLockingBytes;

            var command = _api.ReadDataFifo(readCommand, 0x10, 1, 0x04, out deviceLockingBytes);

            if (command.Fail)
            {
                throw new ViperException(ErrorCodes.DUT_CommunicationError, $"Fail to Read Region Lock Bits (0x10-0x13) - {command.ResponseString} - {command.ResponseValue}");
            }

            // Copies the first four bytes so the comparison and the error message cover exactly
            // the written range.
            byte[] actual = { deviceLockingBytes[0], deviceLockingBytes[1], deviceLockingBytes[2], deviceLockingBytes[3] };

            if (!actual.SequenceEqual(_regionBytes))
            {
                // BitConverter.ToString shows the bytes with hyphens, for example FF-0F-00-FF, for
                // both the expected and the actual values.
                throw new ViperException(ErrorCodes.DeviceInProtected, "Fail to Verify Region Lock Bits (0x10-0x13) - " +
                  "Expected: " + BitConverter.ToString(_regionBytes) +
                  " - Actual: " + BitConverter.ToString(actual));
            }
            // Reached only when all four bytes match.
            Logger.Info("Secure Silicon Region Locking Bits (0x10-0x13): " + BitConverter.ToString(_regionBytes));
        }

        /// <summary>
        /// Copies the four configured bytes into _parms.Ref and reports no errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            _parms.Ref.RegionLockBits0X10 = RegionLockBits0X10;
            _parms.Ref.RegionLockBits0X11 = RegionLockBits0X11;
            _parms.Ref.RegionLockBits0X12 = RegionLockBits0X12;
            _parms.Ref.RegionLockBits0X13 = RegionLockBits0X13;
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

        public bool RunSerial
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Reads a register, sends the stored password when one bit of that register is clear, and then
    /// always clears the protection bits.
    /// </summary>
    [Serializable]
    public class AlgoS25FL512SUnlockAndClearPPB : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        IAlgoFpgaV04 _api;
        AlgoS25FL512SAlgorithmSettings _parms;

        public bool Optional { get { return true; } }

        public bool Enabled { get; set; }

        public string Name { get { return "Device Setup"; } }

        public bool ModifiesDevice { get { return true; } }

        public AlgoS25FL512SUnlockAndClearPPB(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings algoParameter)
        {
            _api = api; ;
            _parms = algoParameter;
            Enabled = true;
        }

        public void Run()
        {
            byte[] aspData;

            var readAspCommand = new SQspiCommandParameters(
                    "Read ASP Register",
                    0x2B,
                    1,
                    0,
                    1,
                    0,
                    0,
                    0);

            // Reads one byte at address 0. The byte decides whether the unlock is sent.
            if (_api.ReadDataFifo(readAspCommand, 0, 1, 1, out aspData).Fail)
                throw new ViperException(ErrorCodes.DUT_CommunicationError, "Failed to Read ASP Register");

            // True only when bit 2 of the byte is 0. For example, 0xFB passes because 0xFB | 0xFB
            // = 0xFB, while 0xFF fails because 0xFF | 0xFB = 0xFF.
            if ((aspData[0] | 0xFB) == 0xFB)
            {
                //Unlock the password.
                byte[] pwd = _parms.Ref.Password.Reverse().ToArray();

                var unlockPasswordCommand = new SQspiCommandParameters(
                    "Password Unlock",
                    0xE9,
                    1,
                    0,
                    1,
                    0,
                    0,
                    0,
                    5,
                    6,
                    0xFC,
                    0,
                    0xBF);

                var result = _api.WriteCmdFifoData(unlockPasswordCommand, 0, pwd, true, true);
                if (result.Fail)
                {
                    // A failed unlock stops Run before the clear command is sent.
                    throw new ViperException(ErrorCodes.DeviceInProtected, "Unlock Password Fail");
                }
            }

            // This command runs in both branches, after any unlock has succeeded.
            var clearPpbCommand = new SQspiCommandParameters("Clear PPB", 0xE4,
                                                    1,
                                                    0,
                                                    0,
                                                    0,
                                                    0,
                                                    0,
                                                    5,
                                                    6,
                                                    0xFC,
                                                    0,
                                                    0xBF);
            // Sent with an empty payload at address 0.
            var clearPbbStatus = _api.WriteCmdFifoData(clearPpbCommand, 0, Array.Empty<byte>(), true, true);

            if (clearPbbStatus.Fail)
            {
                // The status is formatted as hex to help with diagnosis.
                throw new ViperException(ErrorCodes.DeviceNotProgrammed, $" Failed to clear Persistent Protection Bits - Status: {clearPbbStatus.ResponseValue:X}  ");
            }
        }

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

        public bool RunSerial
        {
            get { return false; }
        }
    }
}
