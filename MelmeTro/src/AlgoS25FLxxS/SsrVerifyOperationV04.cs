/*
 * Reads back the OTP pages covered by each slice with one special-memory read and compares the
 * result with the slice's image, four bytes at a time. All the work happens in BeginWrite. The
 * range and end hooks do nothing, so the operation keeps no state between slices. OtpPageSize and
 * Support4ByteAddressing from the shared settings object set both the slice size and the read
 * address. The first differing word stops the verify with a ProgrammingVerificationError.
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
    /// <summary>
    /// Reads back the OTP pages covered by a slice and compares them with the image in 4-byte
    /// words.
    /// </summary>
    [Serializable]
    public class SsrVerifyOperationV04 : IConsumeDataV3
    {

        private SQspiCommandParameters _readCommand;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;
        private AlgoS25FL512SAlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;

        #region IConsumeDataImplementation
        public bool Optional { get { return true; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return @"Verify"; } }
        public bool ModifiesDevice { get { return false; } }
        /// <summary>
        /// One slice is one OTP page, so slice counts and offsets are converted to bytes by
        /// multiplying them by this size.
        /// </summary>
        public long SliceSize { get { return _parms.OtpPageSize; } }
        #endregion

        public SsrVerifyOperationV04(IAlgoFpgaV04 apiV04, AlgoS25FL512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _parms = parameters;
            _api = apiV04;
            _readCommand = readCommand;
            _enabled = true;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // The same skip rule as the write applies here: offset 0 with a single slice is not
            // verified.
            if ((slice.SliceOffset != 0) || (slice.NumberOfSlices != 1))
            {
                // The read starts at the slice's first page and covers every page in it. For
                // example, with 32-byte pages, offset 2 and 3 slices read 96 bytes from address
                // 0x40.
                var dat = _api.ReadSpecialMemory(AlgoS25FLxxSData.GetCommandByteArray(0x4B,
                        (uint) (slice.SliceOffset*_parms.OtpPageSize), _parms.Support4ByteAddressing, true),
                    (uint) (slice.NumberOfSlices*_parms.OtpPageSize),
                    10, 8, 1);
                Logger.Info("Verify Operation Slice!! - Number of Slices:0x{0:X}, Offset:0x{1:X} - BufferSize:0x{2:X} ", slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length);
                Logger.Info("Verify Operation - Size(BYTES):0x{0:X}, Offset:0x{1:X} - BufferSize:0x{2:X} ", slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length);
                // The loop steps through the device response, not slice.Data, so the image must be
                // at least as long as the read. Array.Copy throws if fewer than 4 bytes remain in
                // either buffer.
                for (uint i = 0; i < dat.ResponseData.Length; i = i + 4)
                {
                    // offset is the device byte address. Words below OtpPageSize belong to page 0
                    // and are never compared, matching the write, which never programs page 0.
                    var offset = (uint) (i + (slice.SliceOffset*_parms.OtpPageSize));
                    if (offset >= _parms.OtpPageSize)
                    {
                        var temporaryData = new byte[4];
                        var sectorToVerify = new byte[4];
                        // The image is indexed by i, relative to the slice, while offset is
                        // absolute. This assumes slice.Data begins at the slice's first page.
                        Array.Copy(slice.Data, i, sectorToVerify, 0, 4);
                        Array.Copy(dat.ResponseData, i, temporaryData, 0, 4);
                        if (!temporaryData.SequenceEqual(sectorToVerify))
                        {
                            // The message reports the absolute offset rather than i, so it names
                            // the device address. With offset 2 and 32-byte pages, i = 4 is
                            // reported as 44 (hex).
                            throw new ViperException(ErrorCodes.ProgrammingVerificationError,
                                string.Format("Otp - Verify - Address: {0:X} - Expected: {1} Actual:{2}", offset,
                                    _api.CreateStringFromBuffer("", sectorToVerify),
                                    _api.CreateStringFromBuffer("", temporaryData)));
                        }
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

        public void EndRange(int[] rangeCrcs)
        {
        }

        /// <summary>
        /// Both checks return false and add nothing to errors.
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

    }
}
