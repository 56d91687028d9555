/*
 * Reads flash contents into the slices supplied by the caller. BeginRange records the region and a
 * starting byte offset that is used for logging. Each Read call then issues one ReadData over the
 * slice's pages into dataSlice.Data. When the settings select QPI, the transfer is wrapped in QPI
 * enable and disable calls on the shared helper.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;

namespace MelmeTro.AlgoS25FS512S
{
    [Serializable]
    public class AlgoS25FS512SFlashReadOperation : IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private AlgoS25FS512SAlgorithmSettings _parms;
        private AlgoS25FS512SData _dataHelper;
        private IMemoryRegion _currentRegion;

        private uint _startOffset;
        private long _pageSize;

        private readonly string _regionName;
        private readonly SQspiCommandParameters _readCommand;

        public AlgoS25FS512SFlashReadOperation(IAlgoApi api, AlgoS25FS512SAlgorithmSettings parameters, AlgoS25FS512SData dataHelper, SQspiCommandParameters readCommand, string regionName)
        {
            _parms = parameters;
            _dataHelper = dataHelper;
            _api = api;
            _readCommand = readCommand;
            _regionName = regionName;

            _pageSize = parameters.PageSize;
            Enabled = true;
        }


        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Byte offset of the first slice, computed in 32-bit unsigned arithmetic: slice index
            // 3 with a 0x200-byte page gives 0x600.
            _startOffset = (uint) startSliceIndex * (uint) _pageSize;
            Logger.Info("  ****   {0} Read - BeginRange**** : DUT{1} Read @ 0x{2:X} - Page Size: 0x{3:X} ", _regionName, _parms.DutId, _startOffset, _pageSize);
        }

        public void Read(IMultiSlice dataSlice)
        {
            // QPI mode is toggled around each Read call rather than once per range, so EndRange
            // has nothing to undo.
            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                _dataHelper.EnableQpiMode();
            }
            Logger.Info("   DUT{4}  ****   {0} Read **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _regionName, dataSlice.Length, dataSlice.NumberOfSlices,dataSlice.SliceOffset,_parms.DutId);
            // The slice's SliceOffset and NumberOfSlices select the pages, but the per-slice byte
            // size comes from the region recorded in BeginRange, so Read must follow BeginRange.
            _api.ReadData(_readCommand, (uint) dataSlice.SliceOffset, (uint) dataSlice.NumberOfSlices, (uint) _currentRegion.SliceSizeBytes, dataSlice.Data, (uint) _parms.BusyTimeoutMs);
            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                _dataHelper.DisableQpiMode();
            }
        }

        public void EndRange()
        {
        }

        public long SliceSize
        {
            get => _pageSize;
            // Setting SliceSize replaces the page size that the next BeginRange uses for its
            // offset calculation.
            set => _pageSize = value;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional => true;

        public bool Enabled { get; set; }

        public string Name => "Read";

        public bool ModifiesDevice => false;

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
