/*
 * Checks that the requested OTP pages of the Secure Silicon Region are unlocked and blank. For
 * each multi-slice given to BeginWrite, it first reads the lock byte covering each page and fails
 * with ReadProtectionError when that page's bit is 0. It then reads the pages' data in one call
 * and requires every 4-byte group past the first page to be 0xFF. Page 0 is left out of both
 * checks, and a slice that is page 0 alone is skipped entirely. RepeatData exposes one page of
 * 0xFF bytes built in the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using ViperExceptions;
using MelmeTro.AlgoS25FL512S;

namespace MelmeTro.AlgoS25FLxxS
{
    [Serializable]
    public class SsrBlankCheckOperationV04 : IRepeatDataV3
    {

        private SQspiCommandParameters _readCommand;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;
        /// <summary>
        /// One page of 0xFF, returned as RepeatData.
        /// </summary>
        private byte[] _buffer;
        private AlgoS25FL512SAlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;

        #region IConsumeDataImplementation
        public bool Optional { get { return true; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return @"Blank Check Secure Silicon Region"; } }
        public bool ModifiesDevice { get { return false; } }
        public long SliceSize { get { return _parms.OtpPageSize; } }
        /// <summary>
        /// The setters of RepeatLength and RepeatData discard the value, so both always describe
        /// the single 0xFF page.
        /// </summary>
        public long RepeatLength { get { return _parms.OtpPageSize; } set { } }
        public byte[] RepeatData { get { return _buffer; } set { } }
        #endregion

        public SsrBlankCheckOperationV04(IAlgoFpgaV04 apiV04, AlgoS25FL512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _parms = parameters;
            _api = apiV04;
            _readCommand = readCommand;
            _enabled = true;
            // Filled once, and its length is fixed to OtpPageSize at construction.
            _buffer = new byte[_parms.OtpPageSize];
            for (int i = 0; i < _parms.OtpPageSize; i++)
            {
                _buffer[i] = 0xFF;
            }

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // A slice covering only page 0 passes without any device read.
            if ((slice.SliceOffset != 0) || (slice.NumberOfSlices != 1))
            {
                var sliceOffset = slice.SliceOffset;
                var numberOfSlices = slice.NumberOfSlices;


                // When the range starts at page 0, the lock check starts at page 1 and covers one
                // page fewer. For example, offset 0 with 3 slices checks pages 1 and 2.
                if (slice.SliceOffset == 0)
                {

                    sliceOffset++;
                    numberOfSlices--;
                }

                ////read lock bit
                for (uint i = (uint)(sliceOffset); i < numberOfSlices + sliceOffset; i++)
                {
                    //get address
                    uint lockByteAddress = GetAddressOfLockByte(i);
                    // Each page gets its own one-byte 0x4B read of its lock byte, so checking
                    // pages 8 to 10 issues three reads, all of address 0x11.
                    var lockByteCmd = AlgoS25FLxxSData.GetCommandByteArray(0x4B, lockByteAddress, _parms.Support4ByteAddressing, true);
                    //ReadRaw
                    var lockData = _api.ReadSpecialMemory(lockByteCmd, 1, 4, 8, 1);

                    // This is page modulo 8, the bit index inside the lock byte. For example, page
                    // 13 gives 13 - 8 = 5, bit 5 of byte 0x11.
                    long bitCounter = (i - ((i / 8) * 8));

                    // A cleared bit means the page is locked. For example, lock byte 0xDF read for
                    // page 13 has bit 5 at 0, so this throws. With a page size of 256, the
                    // reported range is 0xD00 - 0xDFF.
                    if ((lockData.ResponseData[0] & (1 << (int)bitCounter)) == 0)
                    {
                        throw new ViperException(ErrorCodes.ReadProtectionError,
                            string.Format("Lock bit set for Otp region at address 0x{0:X} - 0x{1:X}, Lock byte address: 0x{2:X}, Lock bit index: {3}, Lock byte value:{4:X}",
                            i * _parms.OtpPageSize, (i * _parms.OtpPageSize) + (_parms.OtpPageSize - 1), lockByteAddress, bitCounter, lockData.ResponseData[0]));
                    }
                }

                //read data in region
                var dat = _api.ReadSpecialMemory(AlgoS25FLxxSData.GetCommandByteArray(0x4B, (uint)(slice.SliceOffset * _parms.OtpPageSize), _parms.Support4ByteAddressing, true),
                    (uint)(slice.NumberOfSlices * _parms.OtpPageSize),
                    10, 8, 1);

                // The data read starts at the slice's own offset, so it includes page 0 when the
                // offset is 0. The comparison walks it in 4-byte groups, using offset as the
                // absolute address.
                for (uint i = 0; i < dat.ResponseData.Length; i = i + 4)
                {
                    var offset = (uint)(i + (slice.SliceOffset * _parms.OtpPageSize));
                    // For example, with offset 0 and a page size of 256, bytes 0 to 255 are
                    // skipped and comparison starts at address 256.
                    if (offset >= _parms.OtpPageSize)
                    {
                        var sectorData = new byte[4];
                        var verifyData = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
                        Array.Copy(dat.ResponseData, i, sectorData, 0, 4);
                        if (!sectorData.SequenceEqual(verifyData))
                        {

                            // The first group that is not all 0xFF throws, reporting its address
                            // and both byte strings.
                            throw new ViperException(ErrorCodes.ReadProtectionError,
                                string.Format("Otp - Blank Check - Address: {0:X} - Expected: {1} Actual: {2}",
                                    offset, _api.CreateStringFromBuffer("", verifyData), _api.CreateStringFromBuffer("", sectorData)));
                        }
                    }
                }
            }
        }

        /* Lock bit bit settings and addresses for SPI Use only
            1-r0 2-r1 4-r2 8-r3
            16-r4 32-r5 64-r6 128-r7

            r0 = 0x10 = 0000 0001
            r1 = 0x10 = 0000 0010
            r2 = 0x10 = 0000 0100
            r3 = 0x10 = 0000 1000
            r4 = 0x10 = 0001 0000
            r5 = 0x10 = 0010 0000
            r6 = 0x10 = 0100 0000
            r7 = 0x10 = 1000 0000
            r8 = 0x11 = 0000 0001
            r9 = 0x11 = 0000 0010
            r10 = 0x11 = 0000 0100
            r11 = 0x11 = 0000 1000
            r12 = 0x11 = 0001 0000
            r13 = 0x11 = 0010 0000
            r14 = 0x11 = 0100 0000
            r15 = 0x11 = 1000 0000
            r16 = 0x12 = 0000 0001
            r17 = 0x12 = 0000 0010
            r18 = 0x12 = 0000 0100
            r19 = 0x12 = 0000 1000
            r20 = 0x12 = 0001 0000
            r21 = 0x12 = 0010 0000
            r22 = 0x12 = 0100 0000
            r23 = 0x12 = 1000 0000
            r24 = 0x13 = 0000 0001
            r25 = 0x13 = 0000 0010
            r26 = 0x13 = 0000 0100
            r27 = 0x13 = 0000 1000
            r28 = 0x13 = 0001 0000
            r29 = 0x13 = 0010 0000
            r30 = 0x13 = 0100 0000
            r31 = 0x13 = 1000 0000
             */
        private uint GetAddressOfLockByte(long page)
        {
            //0x10 - r0 - r7 (page 0 - 7)
            if (page <= 7)
            {
                // Pages 0-7 map to 0x10, 8-15 to 0x11 and 16-23 to 0x12. Every page above 23,
                // including any above 31, maps to 0x13.
                return 0x10;
            }
            //0x11 - r[8-15] (page 8 - 15)
            if (page <= 15)
            {
                return 0x11;
            }
            //0x12 - r16 - r23 (page 16 - 23)
            if (page <= 23)
            {
                return 0x12;
            }
            //0x13 - r24 - r31 (pages 24 - 31)
            return 0x13;
        }

        /// <summary>
        /// The remaining lifecycle methods are empty; Validate and Test return false without adding
        /// errors.
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {
        }

        public void EndRange()
        {
        }

        public void EndRange(int[] rangeCrcs)
        {
        }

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


    }
}
