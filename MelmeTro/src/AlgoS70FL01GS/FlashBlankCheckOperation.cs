/*
 * Blank-checks a flash region slice by slice by having the FPGA compare the device against a
 * repeated page of 0xFF. For each slice the framework hands over, BeginWrite picks the chip select
 * for the slice's half of the region. It then starts a verify with either the program-time command
 * or the verify-only command. EndWrite completes that verify, and either call raises
 * BlankCheckFailure when the API reports a failure. RepeatData and RepeatLength stay fixed at one
 * erased page, and the range callbacks do nothing.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;

namespace MelmeTro.AlgoS70FL01GS
{
    [System.Serializable]
    public class FlashBlankCheckOperation : IRepeatDataV3
    {
        public FlashBlankCheckOperation(IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings parameters, 
            SQspiCommandParameters verifyOnlyCommand, SQspiCommandParameters progVerifyCommand,
            string regionName, long regionSize)
        {
            _parms = parameters;
            _api = api;
            _verifyOnlyCommand = verifyOnlyCommand;
            _progVerifyCommand = progVerifyCommand;
            _regionName = regionName;
            _regionSize = regionSize;
            Enabled = true;

            // Builds one page of 0xFF, the erased pattern every page is compared against; its size
            // follows the settings' PageSize at construction time.
            buffer = new byte[_parms.PageSize];
            for (int i = 0; i < _parms.PageSize; i++)
            {
                buffer[i] = 0xFF;
            }
        }
        public bool Optional => true;
        public bool Enabled { get; set ; }
        public string Name => "Blank Check";
        public bool ModifiesDevice => false;

        public long SliceSize => _parms.PageSize;

        public long RepeatLength
        {
            get
            {
                // The repeat length is always one page, matching the size of the buffer.
                return _parms.PageSize;
            }
            // Assignments are ignored, so the repeat pattern cannot be changed from outside.
            set { }
        }

        public byte[] RepeatData
        {
            get
            {
                return buffer;
            }
            set { }
        }
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Slices whose byte offset reaches half the region use the second chip select. With
            // 512-byte pages and a 0x8000000-byte region, slice 0x20000 starts at 0x4000000 and is
            // the first slice to select it.
            _api.EnableChipSelect2((slice.SliceOffset * _parms.PageSize) >= (_regionSize / 2));
            spiApiResponse resp;
            // A Program job uses the command meant for checking during programming, and every
            // other operation uses the verify-only command.
            if (_parms.JobOperation == JobOperation.Program)
                resp = _api.BeginVerifyData(_progVerifyCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset, _parms.PageSize);
            else
                resp = _api.BeginVerifyData(_verifyOnlyCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset, _parms.PageSize);
            if (resp.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckFailure, $"{_regionName} BlankCheck: {slice.SliceOffset} - {resp.ResponseString}");
        }
        public void EndWrite(IMultiSlice slice)
        {
            spiApiResponse resp;
            // Completes the BeginVerifyData started in BeginWrite for the same slice, so that a
            // failure on any slice stops the blank check.
            resp = _api.EndVerifyData(9000);
            if (resp.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckFailure, $"{_regionName} Blank Check {resp.ResponseString}");
        }
        public void EndRange()
        {
        }

        public void EndRange(int[] rangeCrcs)
        {
        }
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

        private StdSpiAlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private byte[] buffer;

        private readonly SQspiCommandParameters _verifyOnlyCommand;
        private readonly SQspiCommandParameters _progVerifyCommand;
        private readonly string _regionName;
        private long _regionSize;
    }
}
