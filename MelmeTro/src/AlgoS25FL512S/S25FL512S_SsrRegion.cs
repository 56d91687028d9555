using System;
using System.Collections.Generic;

using DataIO.Viper.DriverInterface.Driver;

using DataIO.Viper.DriverBase.Driver;

using AlgoApi;
using ViperExceptions;
using AlgoFoundation;
using DataIO.Logger;
using System.Collections.ObjectModel;

namespace MelmeTro.AlgoS25FL512S
{
    /// <summary>
    /// Encapsulates a security sector region to create a DOM region containing an sectors of data and further configured by 
    /// providing operations to the 
    /// base class and adding new Algorithm Layer Software Operations.
    /// </summary>
    public class AlgoS25FL512SSsr : MemoryRegionV4
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlgoS25FL512SSsr"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="otpPages">The otp pages.</param>
        /// <param name="regionFeature">The region feature.</param>
        /// <param name="api">The API.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="readCommand">The read command.</param>
        /// <param name="writeCommand">The write command.</param>
        public AlgoS25FL512SSsr(string name, long otpPages, IDictionary<string, string> regionFeature,
            IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand
            )
            : base(name, otpPages, parameters.OtpPageSize, 0, 0xFF, parameters.OtpPageSize, false, 0, regionFeature)
        {
            // Add software operation in the order expected to run in
            Operations.Add(new SsrWriteOperation(api, parameters, writeCommand));
            Operations.Add(new SsrReadOperation(api, parameters, readCommand));
            Operations.Add(new SsrVerifyOperation(api, parameters, readCommand));
            // The blank check is registered separately from the ordered operations.
            BlankCheckOperation.Add(new SsrBlankCheckOperation(api, parameters, readCommand));
        }

    }
    /// <summary>
    /// SSR-Region write operation.
    /// </summary>
    [Serializable]
    public class SsrWriteOperation : IConsumeData
    {
        // SSR write command
        SQspiCommandParameters _writeCommand;

        AlgoS25FL512SAlgorithmSettings _parms;
        /// <value>
        /// The api.
        /// </value>
        IAlgoFpgaV04 _api;
        private byte[] _writeBuffer;

        #region IOperation
        public string Name => "Program";

        public bool Optional => true;

        private bool _enabled = true;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public bool ModifiesDevice
        {
            get { return true; }
        }
        #endregion IOperation

        /// <summary>
        /// Initializes a new instance of the <see cref="SsrWriteOperation"/> class.
        /// </summary>
        /// <param name="api">        The api.       </param>
        /// <param name="parameters"> The parameters.</param>
        /// <param name="writeCommand"></param>
        public SsrWriteOperation(IAlgoFpgaV04 api,
            AlgoS25FL512SAlgorithmSettings parameters, 
            SQspiCommandParameters writeCommand)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _enabled = true;
            // One page-sized buffer is allocated once and reused for every page write.
            _writeBuffer = new byte[_parms.OtpPageSize];
        }
        /// <summary>
        /// Begins the range.
        /// </summary>
        /// <param name="region">        The region.        </param>
        /// <param name="startSliceIndex">Index of the start slice.</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            
        }

        /// <summary>
        /// Writes the pages of the slice to the SSR region, one OTP page at a time.
        /// When the slice starts at the beginning of the region the first page is skipped.
        /// </summary>
        /// <param name="slice">slice to be operated on.</param>
        public void BeginWrite(IMultiSlice slice)
        {
            // When the slice starts at region offset 0, page 0 is skipped and never written.
            for (uint i = slice.SliceOffset == 0L ? 1U : 0U; i < slice.NumberOfSlices; i++)
            {
                // The address is the page index in the region times the page size. Example: with a
                // page size of 32, slice offset 2 and i = 1, the address is 3 * 32 = 96 and the
                // data offset is 32.
                uint address = (uint)((i + slice.SliceOffset) * _parms.OtpPageSize);
                uint dataOffset = (uint)(i * _parms.OtpPageSize);
                //both offsets are in bytes, I basically just copy the OtpPageSize bytes to a temp array so it is properly aligned. 
                Array.Copy(slice.Data, dataOffset, _writeBuffer, 0L, _parms.OtpPageSize);
                _api.WriteCmdFifoData(_writeCommand, address, _writeBuffer, true, true);
            }

        }

        /// <summary>
        /// Ends the write.
        /// </summary>
        /// <param name="slice">slice to be operated on.</param>
        public void EndWrite(IMultiSlice slice)
        {
            
        }

        /// <summary>
        /// Ends the range.
        /// </summary>
        public void EndRange()
        {
            
        }

        /// <summary>
        /// Validate if the information configured is valid 
        /// </summary>
        /// <param name="errors">Error string</param>
        /// <returns><c>true</c> if err found; otherwise, <c>false</c>.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;   // set error to false
        }
        /// <summary>
        /// Test is not used by IRun Operations
        /// </summary>
        /// <param name="errors"></param>
        /// <returns>not used. always returns false</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        /// <summary>
        /// Functions not being used.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg) { return null; }
        /// <summary>
        /// Functions not being used.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd) { return null; }
        #region IOperation Members
        /// <summary>
        /// One slice is exactly one OTP page, which matches the per-page loop in BeginWrite.
        /// </summary>
        public long SliceSize => _parms.OtpPageSize;
        #endregion
        // Get access to the logger
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
