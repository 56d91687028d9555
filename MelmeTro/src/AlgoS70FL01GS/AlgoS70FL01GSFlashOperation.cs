/*
 * Sets up one flash memory region covering both dies, together with the per-slice program and
 * verify steps that run over it. The region class passes the same total size, numUserPages times
 * the page size, to each step it registers. The write and verify steps use half of that size as
 * the boundary between die 0 and die 1. Each of those two steps works through a pair of calls per
 * slice: BeginWrite selects the die and starts a transfer through the FPGA API, and EndWrite waits
 * for it to finish and turns any reported failure into an exception.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using AlgoApi;
using AlgoDioBase;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace MelmeTro.AlgoS70FL01GS
{
    /// <summary>
    /// One memory region whose write, read, verify and blank check all cover numUserPages times the
    /// page size, with both dies inside it.
    /// </summary>
    public class AlgoS70FL01GSFlashOperation : MemoryRegionV4
    {
        /// <summary>
        /// The region size handed to every operation is numUserPages * PageSize; for 8 pages of 256
        /// bytes that is 2048 bytes, and the die boundary used later is 1024.
        /// </summary>
        public AlgoS70FL01GSFlashOperation(string name, long numUserPages, IDictionary<string, string> regionFeature,
            IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters,
            SQspiCommandParameters readCommand, SQspiCommandParameters progVerifyCommand, SQspiCommandParameters writeCommand)
            : base(name, numUserPages, parameters.PageSize, 0, 0xFF, 0x800000, false, 0, regionFeature)
        {
            Operations.Add(new FlashWriteOperation(api, parameters, writeCommand, name, numUserPages * parameters.PageSize));            
            Operations.Add(new FlashReadOperation(api, parameters, readCommand, name, numUserPages * parameters.PageSize));
            // The read command doubles as the verify-only command, and progVerifyCommand is the
            // one used when the job is Program.
            Operations.Add(new FlashVerifyOperation(api, parameters, readCommand, progVerifyCommand, name, numUserPages * parameters.PageSize));
            // Blank check is registered in its own collection rather than in Operations.
            BlankCheckOperation.Add(new FlashBlankCheckOperation(api, parameters, readCommand, progVerifyCommand, name, numUserPages * parameters.PageSize));
        }
    }

    [Serializable]
    public class FlashWriteOperation : IConsumeData
    {
        #region Private variables
        private StdSpiAlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private readonly SQspiCommandParameters _writeCommand;
        private readonly string _regionName;
        /// <summary>
        /// Used only to find the midpoint that separates the two dies.
        /// </summary>
        private long _regionSize;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        public string Name => "Program";
        public bool Optional => true;
        public bool Enabled { get; set; }
        public bool ModifiesDevice => true;

        /// <summary>
        /// One slice is one page, so SliceOffset counts pages and SliceOffset times PageSize is a
        /// byte offset.
        /// </summary>
        public long SliceSize => _parms.PageSize;

        #region Constructor

        public FlashWriteOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters writeCommand, string regionName, long regionSize)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _regionName = regionName;
            _regionSize = regionSize;
            Enabled = true;
        }
        #endregion

        #region Interface Implementations

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// Tracing the die choice with 2048 bytes in the region and 256-byte pages: a slice at page
        /// 4 starts at byte 1024, which is not below 1024, so die 1 is selected; page 3 at byte 768
        /// stays on die 0.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            // Pages in the upper half of the region belong to die 1, so the second chip select is
            // chosen from the byte offset. The page number sent to the device is the region
            // offset, not a per-die offset.
            _api.EnableChipSelect2(((slice.SliceOffset * _parms.PageSize) >= (_regionSize / 2)) ? true : false);
            // Starts writing NumberOfSlices pages of PageSize bytes from the page at SliceOffset,
            // with a transfer size of one page; completion is awaited in EndWrite.
            var ret = _api.BeginWriteData(_writeCommand, slice.NumberOfSlices,
                _parms.PageSize,
                (uint) slice.SliceOffset, //SliceOffset means PageNumber
                _parms.PageSize); //Transfer size

            // A refused start throws at once, naming the region and the page offset.
            if (ret.Fail)
                throw new ViperException(ErrorCodes.ProblemWritingData,
                    string.Format("{0} Program: {1} - {2}", _regionName, slice.SliceOffset, ret.ResponseString));
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits up to 9 s for the queued pages to finish programming and fails the job on any
            // reported error.
            var ret = _api.EndVerifyData(timeoutValue: 9000);

            // The status value is shown as eight hex digits alongside the response text.
            if (ret.Fail)
                throw new ViperException(ErrorCodes.ProblemWritingData,
                    $"{_regionName} Program {ret.ResponseString} - Status:0x{ret.ResponseValue:X8}");
        }

        /// <summary>
        /// No per-range work is needed, so BeginRange and EndRange are empty.
        /// </summary>
        public void EndRange() { }

        /// <summary>
        /// Validate and Test add no errors and return false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // no validations required
            return false; 
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        /// <summary>
        /// Get and Put return null whatever is passed.
        /// </summary>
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

    [Serializable]
    public class FlashVerifyOperation : IConsumeData
    {
        #region Private variables
        private StdSpiAlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private readonly SQspiCommandParameters _verifyOnlyCommand;
        private readonly SQspiCommandParameters _progVerifyCommand;
        private readonly string _regionName;
        private long _regionSize;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        public bool Optional => true;
        public bool Enabled { get; set; }

        public string Name => "Verify";

        /// <summary>
        /// Verify only reads the device, so it is reported as not modifying it.
        /// </summary>
        public bool ModifiesDevice => false;

        public long SliceSize => _parms.PageSize;

        #region Constructor

        public FlashVerifyOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters,
            SQspiCommandParameters verifyOnlyCommand,
            SQspiCommandParameters progVerifyCommand, string regionName, long regionSize)
        {
            _parms = parameters;
            _api = api;
            _verifyOnlyCommand = verifyOnlyCommand;
            _progVerifyCommand = progVerifyCommand;
            _regionName = regionName;
            _regionSize = regionSize;
            Enabled = true;
        }
        #endregion

        #region Interface Implementations

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // The die is chosen from the region half in the same way as programming, so verify
            // reads the same die that was written.
            _api.EnableChipSelect2(((slice.SliceOffset * _parms.PageSize) >= (_regionSize / 2)) ? true : false);
            spiApiResponse ret;

            // Within a write job the program-verify command is used; a verify-only job uses the
            // plain read command.
            if (_parms.JobOperation == JobOperation.Program)
            {
                // Both branches pass the same slice count, page size and offsets; only the command
                // differs, chosen from the job operation in the shared settings.
                ret = _api.BeginVerifyData(_progVerifyCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize,
                    slice.SliceOffset, _parms.PageSize); //Transfer size
            }
            else
            {
                ret = _api.BeginVerifyData(_verifyOnlyCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize,
                    slice.SliceOffset, _parms.PageSize); //Transfer size
            }
            
            
            // Any failed start is reported as DataVerifyFailed, with the region name and page
            // offset.
            if (ret.Fail)
                throw new ViperException(ErrorCodes.DataVerifyFailed, 
                    string.Format("{0} Verify: {1} - {2}",_regionName, slice.SliceOffset, ret.ResponseString));

        }

        public void EndWrite(IMultiSlice slice)
        {
            // Uses the same 9 s limit as programming, covering the pages started in BeginWrite.
            var ret = _api.EndVerifyData(timeoutValue: 9000);

            // Unlike the program step, only the response text is included, not the status value.
            if (ret.Fail)
                throw new ViperException(ErrorCodes.DataVerifyFailed, $"{_regionName} Verify {ret.ResponseString}");

        }

        /// <summary>
        /// No range setup or teardown is needed for verify.
        /// </summary>
        public void EndRange() { }


        /// <summary>
        /// Validate and Test accept any configuration by adding nothing and returning false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // no validations required
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        /// <summary>
        /// Get and Put return null.
        /// </summary>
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
}
