/*
 * Reads a flash region into slice buffers supplied by the framework, through the FPGA. BeginRange
 * records the region, whose SliceSizeBytes then sets the transfer size for every Read, so
 * BeginRange must run before Read. Read selects the chip select for the slice's half of the region
 * and fills dataSlice.Data using the configured read command. Validation and the text Get and Put
 * members do nothing.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using ViperExceptions;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoDioBase;

namespace MelmeTro.AlgoS70FL01GS
{
    [Serializable]

    #region FlashReadOperation

    internal class FlashReadOperation : IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        

        public FlashReadOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters,
            SQspiCommandParameters readCommand, string regionName, long regionSize)
        {
            _api = api;
            _parms = parameters;
            _readCommand = readCommand;
            _regionName = regionName;
            _regionSize = regionSize;

            // Copied once here; SliceSize later reads and writes this copy, while the chip-select
            // split in Read keeps using the settings' PageSize.
            _pageSize = parameters.PageSize;
            Enabled = true;
        }

        public void Read(IMultiSlice dataSlice)
        {
            // Same half-region split as the blank check: a slice whose byte offset is at least
            // half the region is read through the second chip select.
            _api.EnableChipSelect2((dataSlice.SliceOffset*_parms.PageSize) >= (_regionSize/2));
            Logger.Info($"   DUT{_parms.DutId}  ****   {_regionName} Read **** - Length:0x{dataSlice.Length:X}, NumOfSlice:0x{dataSlice.NumberOfSlices:X}, SliceOffset:{dataSlice.SliceOffset:X} "); //Message for Debug
            // Uses the region's slice size for both size arguments and the settings' busy timeout;
            // _currentRegion is null until BeginRange has run.
            _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, (uint)_currentRegion.SliceSizeBytes, dataSlice.Data, (uint) _parms.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Used only in the log line; for example, start slice 4 with 0x100-byte pages gives
            // 0x400.
            _startOffset = (uint)(startSliceIndex * _pageSize);

            Logger.Info($"  ****   {_regionName} Read - BeginRange**** : DUT{_parms.DutId} Read @ 0x{_startOffset:X} - Page Size: 0x{_pageSize:X} "); //Message for Debug
        }

        public void EndRange()
        {
        }

        public long SliceSize
        {
            get => _pageSize;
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

        private IAlgoFpgaV04 _api;
        private StdSpiAlgorithmSettings _parms;
        private IMemoryRegion _currentRegion;
        private uint _startOffset;
        private long _pageSize;
        private long _regionSize;

        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;
    }
    #endregion
}
