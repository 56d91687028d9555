/*
 * Models the device's Secure Silicon Region as a memory region of one-time-programmable pages,
 * with program, read, verify and blank-check operations that the framework drives slice by slice
 * through BeginRange and BeginWrite or Read. Every operation shares the same settings object and
 * uses its OtpPageSize as the slice size, so one slice is one page and page i starts at byte i *
 * OtpPageSize. Program, verify and blank check skip the first page: they do nothing when the slice
 * is page 0 alone, and otherwise leave out page 0 or any address below OtpPageSize. Blank check
 * also reads the lock bytes at addresses 0x10 to 0x13 before comparing data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using AlgoApi;

using AlgoFoundation;

using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;

using ViperExceptions;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Region of otpPages pages that takes its page size from the settings and registers its
    /// operations in the constructor, so building the region is all that is needed to make them
    /// available.
    /// </summary>
    public class AlgoS25FS512SSsr : MemoryRegionV4
    {
        /// <summary>
        /// Size in bytes of one SSR region, which is one page; the SSR holds 32 of them.
        /// </summary>
        public const long SSR_PAGE_SIZE = 32;

        /// <summary>
        /// Configurable flag shown to the user as a checkbox, holding whether the SSR lock bytes
        /// should be programmed and verified.
        /// </summary>
        [Configurable("Lock Byte Programming Enable", ConfigurationAccess.ReadSet, "Enables the programming and verification of the lock bytes in the Secure Silicon Region", ConfigurationPresentation.BooleanCheck)]
        public bool SsrLockBitProgrammingEnabled { get; set; }

        /// <summary>
        /// Each of the four lock-bit features covers one byte and eight regions: bit n of byte 0x10
        /// + k stands for region 8 * k + n. For example, bit 3 of byte 0x11 stands for region 11.
        /// Blank check's GetAddressOfLockByte uses the same mapping.
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x10 (Region 7 - 0): ", ConfigurationAccess.ReadSet, "Bit7 will lock Region 7, Bit6 - Region 6 ... Bit0 will lock Region 0", ConfigurationPresentation.ByteArray)]
        public ImageSpecialFeature OtpLockBits0X10 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x11 (Region 15 - 8): ", ConfigurationAccess.ReadSet, "Bit7 will lock Region 15, Bit6 - Region 14 ... Bit0 will lock Region 8", ConfigurationPresentation.ByteArray)]
        public ImageSpecialFeature OtpLockBits0X11 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x12 (Region 23 - 16): ", ConfigurationAccess.ReadSet, "Bit7 will lock Region 23, Bit6 - Region 22 ... Bit0 will lock Region 16", ConfigurationPresentation.ByteArray)]
        public ImageSpecialFeature OtpLockBits0X12 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x13 (Region 31 - 24): ", ConfigurationAccess.ReadSet, "Bit7 will lock Region 31, Bit6 - Region 30 ... Bit0 will lock Region 24", ConfigurationPresentation.ByteArray)]
        public ImageSpecialFeature OtpLockBits0X13 { get; set; }

        public AlgoS25FS512SSsr(string name, long otpPages
            , IDictionary<string, string> regionFeature
            , IAlgoFpgaV04 apiV04
            , AlgoS25FS512SAlgorithmSettings parameters
            , SQspiCommandParameters readCommand
            , SQspiCommandParameters writeCommand)
            : base(name, otpPages, parameters.OtpPageSize, 0x00, 0xFF, parameters.OtpPageSize, false, 0x00, regionFeature)
        {
            // Each lock byte feature is built with 0xFF and its own lock byte address, the same
            // addresses that blank check reads.
            OtpLockBits0X10 = new ImageSpecialFeature(0xFF, 0x10, 1);
            OtpLockBits0X11 = new ImageSpecialFeature(0xFF, 0x11, 1);
            OtpLockBits0X12 = new ImageSpecialFeature(0xFF, 0x12, 1);
            OtpLockBits0X13 = new ImageSpecialFeature(0xFF, 0x13, 1);

            // Program, read and verify go into Operations, while blank check goes into its own
            // BlankCheckOperation list.
            Operations.Add(new SsrWriteOperation(apiV04, parameters, writeCommand));
            Operations.Add(new SsrReadOperation(apiV04, parameters, readCommand));
            Operations.Add(new SsrVerifyOperation(apiV04, parameters, readCommand));
            BlankCheckOperation.Add(new SsrBlankCheckOperation(apiV04, parameters, readCommand));
        }
    }

    #region Write

    /// <summary>
    /// Programs SSR pages one at a time: a write enable command 0x06, then command 0x42 addressed
    /// to the page start, carrying one page of data.
    /// </summary>
    [Serializable]
    public class SsrWriteOperation : IConsumeData
    {
        private readonly SQspiCommandParameters _writeCommand;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;
        private readonly IAlgoFpgaV04 _api;
        private bool _enabled = true;
        /// <summary>
        /// One-page staging buffer, allocated once in the constructor and overwritten for each page
        /// written.
        /// </summary>
        private byte[] _writeBuffer;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Base Properties

        public string Name
        {
            get { return "Program"; }
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }

            set { _enabled = value; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Slice size equals the OTP page size, so each slice index is a page index.
        /// </summary>
        public long SliceSize
        {
            get { return _parms.OtpPageSize; }
        }

        #endregion

        public SsrWriteOperation(IAlgoFpgaV04 apiV04, AlgoS25FS512SAlgorithmSettings parameters, SQspiCommandParameters writeCommand)
        {
            _parms = parameters;
            _api = apiV04;
            _writeCommand = writeCommand;
            _enabled = true; //always enabled
            // The buffer length is fixed here from OtpPageSize; later settings changes do not
            // resize it.
            _writeBuffer = new byte[_parms.OtpPageSize];
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// Writes every page in the slice except page 0. A slice made of page 0 alone is skipped
        /// entirely.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            if (slice.SliceOffset != 0L || slice.NumberOfSlices != 1L)
            {
                // i is the page index on the device, while j is the page's position inside
                // slice.Data. Example: with SliceOffset 2 and NumberOfSlices 2, the loop writes
                // page 2 from data bytes 0 to OtpPageSize - 1 and page 3 from the next page of
                // data.
                for (uint i = (uint)slice.SliceOffset; i < slice.NumberOfSlices + slice.SliceOffset; i++)
                {
                    uint j = (uint)(i - slice.SliceOffset); //index of the current slice in the buffer
                    // Page 0 is never programmed, even when it is part of a larger slice.
                    if (i > 0)
                    {
                        // When SendCommand returns true, the status is printed to the console and
                        // the page write still goes ahead.
                        if (_api.SendCommand(out uint usStatus, 0x06, 0, 0, 8))
                            Console.WriteLine("Write Enable Command Failed Status Value = {0}", usStatus);

                        Array.Copy(slice.Data, j * _parms.OtpPageSize, _writeBuffer, 0, _parms.OtpPageSize);
                        // The device address is the page index times the page size. For example,
                        // with 32-byte pages, page 3 goes to address 0x60.
                        _api.WriteSpecialMemory(AlgoS25FS512SData.GetCommandByteArray(0x42, (uint)(i * _parms.OtpPageSize), _parms.Support4ByteAddressing, false),
                                                _writeBuffer, 10, 8);
                    }
                }
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
        }

        public void EndRange()
        {
        }

        #region API Methods

        /// <summary>
        /// Reports no validation errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //bypass
            return false;
        }

        #region API Methods
        public string Get(string msg)
        {
            //bypass
            return null;
        }
        public string Put(string cmd)
        {
            //bypass
            return null;
        }
        #endregion

        #endregion
    }

    #endregion

    #region Verify

    /// <summary>
    /// Reads a whole slice back with command 0x4B and compares it with the image data four bytes at
    /// a time, ignoring addresses in the first page.
    /// </summary>
    [Serializable]
    public class SsrVerifyOperation : IConsumeDataV3
    {

        private readonly SQspiCommandParameters _readCommand;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;
        private readonly IAlgoFpgaV04 _api;
        private bool _enabled = true;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Base Properties

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize
        {
            get { return _parms.OtpPageSize; }
        }

        #endregion

        public SsrVerifyOperation(IAlgoFpgaV04 apiV04, AlgoS25FS512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _parms = parameters;
            _api = apiV04;
            _readCommand = readCommand;
            _enabled = true; //always enabled
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// As with programming, a slice made of page 0 alone is not checked.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            if (slice.SliceOffset != 0L || slice.NumberOfSlices != 1L)
            {
                // A single read covers the whole slice, starting at the slice's first page
                // address, with length NumberOfSlices * OtpPageSize.
                byte[] otpEdActual = _api.ReadSpecialMemory(AlgoS25FS512SData.GetCommandByteArray(0x4B, (uint)(slice.SliceOffset * _parms.OtpPageSize), _parms.Support4ByteAddressing, true),
                    (uint)(slice.NumberOfSlices * _parms.OtpPageSize), 10, 8).ResponseData;
                // The loop is bounded by the returned length, so only bytes the device actually
                // returned are compared. The four-byte step relies on that length being a multiple
                // of four.
                for (uint i = 0; i < otpEdActual.Length; i += 4)
                {
                    // i is the offset within the slice and currentAddress the device address.
                    // Example: with SliceOffset 0 and 32-byte pages, offsets 0 to 28 fall in page
                    // 0 and are skipped, and the check starts at address 0x20.
                    uint currentAddress = (uint)(i + slice.SliceOffset * _parms.OtpPageSize);

                    if (currentAddress >= _parms.OtpPageSize)
                    {
                        // Despite their names, tmpExpected holds the image bytes and otpEdExpected
                        // holds the bytes read from the device. The exception message reports them
                        // as Expected and Actual in that order.
                        byte[] otpEdExpected = new byte[4]; byte[] tmpExpected = new byte[4];
                        Array.Copy(slice.Data, i, tmpExpected, 0, 4);
                        Array.Copy(otpEdActual, i, otpEdExpected, 0, 4);
                        if (!otpEdExpected.SequenceEqual(tmpExpected))
                            throw new ViperException(ErrorCodes.VerifyFailed, String.Format("Otp - Verify - Address: {0:X} - Expected: {1} Actual:{2}", currentAddress, _api.CreateStringFromBuffer("", tmpExpected), _api.CreateStringFromBuffer("", otpEdExpected)));
                    }
                }
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
        }

        public void EndRange()
        {
        }

        /// <summary>
        /// CRC overload required by the V3 interface; the CRCs passed in are ignored.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
        }

        #region API Methods

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //bypass
            return false;
        }

        #region API Methods
        public string Get(string msg)
        {
            //bypass
            return null;
        }
        public string Put(string cmd)
        {
            //bypass
            return null;
        }
        #endregion

        #endregion
    }

    #endregion

    #region Blank check
    /// <summary>
    /// Checks that the SSR pages in a slice are unlocked and erased. For each page it reads the
    /// matching lock byte, then reads the whole slice and expects 0xFF everywhere outside the first
    /// page.
    /// </summary>
    [Serializable]
    public class SsrBlankCheckOperation : IRepeatDataV3
    {
        private readonly SQspiCommandParameters _readCommand;
        private bool _enabled = true;
        private byte[] _buffer;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;
        private readonly IAlgoFpgaV04 _api;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Base Properties

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Blank Check Secure Silicon Region"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize
        {
            get { return _parms.OtpPageSize; }
        }

        /// <summary>
        /// The setter ignores assignment, so the repeat length always follows OtpPageSize.
        /// </summary>
        public long RepeatLength
        {
            get { return _parms.OtpPageSize; }
            set { }
        }

        /// <summary>
        /// Returns the constructor's one-page buffer of 0xFF bytes; any value assigned is
        /// discarded.
        /// </summary>
        public byte[] RepeatData
        {
            get { return _buffer; }
            set { }
        }


        #endregion

        public SsrBlankCheckOperation(IAlgoFpgaV04 apiV04, AlgoS25FS512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _parms = parameters;
            _api = apiV04;
            _readCommand = readCommand;
            _enabled = true; //always enabled
            _buffer = new byte[_parms.OtpPageSize];
            // Fills the buffer with 0xFF, the value every data byte is expected to hold in the
            // blank check below.
            for (int i = 0; i < _parms.OtpPageSize; i++)
                _buffer[i] = 0xff;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // As with program and verify, a slice made of page 0 alone is not checked.
            if (slice.SliceOffset != 0L || slice.NumberOfSlices != 1L)
            {
                long start = slice.SliceOffset;
                long count = slice.NumberOfSlices;
                // Drops page 0 from the lock-bit scan. Example: with SliceOffset 0 and 3 slices,
                // start becomes 1 and count 2, so pages 1 and 2 are checked.
                if (slice.SliceOffset == 0)
                {
                    start++;
                    count--;
                }
                for (uint i = (uint)start; i < count + start; i++)
                {
                    uint lockByteAddress = GetAddressOfLockByte(i);
                    byte[] lockByteCommand = AlgoS25FS512SData.GetCommandByteArray(0x4B, lockByteAddress, _parms.Support4ByteAddressing, true);
                    // The page index modulo 8 gives the bit within the lock byte. Example: page 13
                    // gives 13 - 8 = 5, read from byte 0x11.
                    long lockByteIndex = i - i / 8 * 8;
                    apiResponseDetails rsp = _api.ReadSpecialMemory(lockByteCommand, 1, 4, 8, 1);
                    // A cleared lock bit counts as locked and fails the blank check. The message
                    // reports the page's first and last byte address.
                    if ((rsp.ResponseData[0] & (1 << (int)lockByteIndex)) == 0)
                        throw new ViperException(ErrorCodes.BlankCheckFailed, string.Format("Lock bit set for Otp region at address 0x{0:X} - 0x{1:X}, Lock byte address: 0x{2:X}, Lock bit index: {3}, Lock byte value:{4:X}",
                            i * _parms.OtpPageSize, i * _parms.OtpPageSize + (_parms.OtpPageSize - 1), lockByteAddress, lockByteIndex, rsp.ResponseData[0]));
                }

                // The data check then runs over the whole slice, the same way verify does,
                // including page 0's bytes in the read but skipping them in the comparison.
                byte[] otpEdActual = _api.ReadSpecialMemory(AlgoS25FS512SData.GetCommandByteArray(0x4B, (uint)(slice.SliceOffset * _parms.OtpPageSize), _parms.Support4ByteAddressing, true),
                    (uint)(slice.NumberOfSlices * _parms.OtpPageSize), 10, 8).ResponseData;
                for (uint i = 0; i < otpEdActual.Length; i += 4)
                {
                    uint currentAddress = (uint)(i + slice.SliceOffset * _parms.OtpPageSize);
                    
                    if (currentAddress >= _parms.OtpPageSize)
                    {
                        // tmpExpected is the erased pattern of four 0xFF bytes, and otpEdExpected
                        // receives the device bytes.
                        byte[] otpEdExpected = new byte[4]; byte[] tmpExpected = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
                        Array.Copy(otpEdActual, i, otpEdExpected, 0, 4);
                        if (!otpEdExpected.SequenceEqual(tmpExpected))
                            throw new ViperException(ErrorCodes.BlankCheckFailed, String.Format("Otp - Blank Check - Address: {0:X} - Expected: {1} Actual: {2}", currentAddress, _api.CreateStringFromBuffer("", tmpExpected), _api.CreateStringFromBuffer("", otpEdExpected)));
                    }
                }
            }
        }

        /// <summary>
        /// Maps a page index to its lock byte: pages 0 to 7 map to 0x10, 8 to 15 to 0x11, and 16 to
        /// 23 to 0x12. Any higher index maps to 0x13.
        /// </summary>
        private uint GetAddressOfLockByte(long page)
        {
            if (page <= 7)
                return 0x10;
            if (page <= 15)
                return 0x11;
            if (page <= 23)
                return 0x12;
            return 0x13;
        }

        public void EndWrite(IMultiSlice slice)
        {
        }

        public void EndRange()
        {
        }

        public void EndRange(int[] rangeCrcs)
        {
        }

        #region API Methods

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //bypass
            return false;
        }

        #region API Methods
        public string Get(string msg)
        {
            //bypass
            return null;
        }
        public string Put(string cmd)
        {
            //bypass
            return null;
        }
        #endregion

        #endregion
    }

    /// <summary>
    /// Reads SSR slices through ReadData with the read command given to the region, including page
    /// 0, which the other operations skip.
    /// </summary>
    [Serializable]
    class SsrReadOperation : IProduceData
    {
        private readonly IAlgoFpgaV04 _api;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;
        private long _pageSize;
        private IMemoryRegion _currentRegion;
        private readonly SQspiCommandParameters _readCommand;
        private uint _startOffset;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public SsrReadOperation(IAlgoFpgaV04 apiV04, AlgoS25FS512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _api = apiV04;
            _parms = parameters;
            _pageSize = _parms.OtpPageSize;
            _readCommand = readCommand;
            Enabled = true;
        }

        /// <summary>
        /// BeginRange must run first, because _currentRegion is set only there and supplies the
        /// slice size in bytes.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            // The slice offset and count are passed as they are, together with the region's slice
            // size in bytes and the configured busy timeout, and the data lands in dataSlice.Data.
            _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices,
                                                (uint)_currentRegion.SliceSizeBytes, (uint)_currentRegion.SliceSizeBytes, dataSlice.Data, (uint)_parms.BusyTimeoutMs);
            // Resets the command interface after every ReadData call, so each Read leaves the
            // interface reset for whatever runs next.
            _api.ResetCommandInterface();
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Stores the byte offset of the first slice in the range; Read takes its position from
            // the slice itself.
            _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
        }

        public void EndRange()
        {
        }

        /// <summary>
        /// Unlike the other operations, the slice size can be set; it starts at OtpPageSize from
        /// the constructor.
        /// </summary>
        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        #region API Methods

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled { get; set; }
        public string Name
        {
            get { return "Read Secure Silicon Region"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //bypass
            return false;
        }
        #region API Methods
        public string Get(string msg)
        {
            //bypass
            return null;
        }
        public string Put(string cmd)
        {
            //bypass
            return null;
        }
        #endregion

        #endregion
    }

    #endregion
}
