/*
 * Reads Secure Silicon Region pages into the caller's slice buffer with the configured read
 * command. BeginRange has to come before Read, because Read takes the slice size from the region
 * stored there. Read passes the slice offset, the slice count, the region's slice size and the
 * busy timeout to ReadData, then resets the command interface.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using MelmeTro.AlgoS25FL512S;


namespace MelmeTro.AlgoS25FLxxS
{
    [Serializable]
    class SsrReadOperationV04 : IProduceData
    {
        private IAlgoFpgaV04 _api;
        private AlgoS25FL512SAlgorithmSettings _parms;
        private IMemoryRegion _currentRegion;
        private SQspiCommandParameters _readCommand;
        /// <summary>
        /// Starts at OtpPageSize and is exposed through SliceSize.
        /// </summary>
        private long _pageSize;
        private uint _startOffset;

        public SsrReadOperationV04(IAlgoFpgaV04 apiV04, AlgoS25FL512SAlgorithmSettings parameters, SQspiCommandParameters readCommand)
        {
            _api = apiV04;
            _parms = parameters;
            _pageSize = _parms.OtpPageSize;
            _readCommand = readCommand;
            Enabled = true;
        }

        public void Read(IMultiSlice dataSlice)
        {
            _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices,  
                            (uint)_currentRegion.SliceSizeBytes, 
                            (uint)_currentRegion.SliceSizeBytes,
                            dataSlice.Data, 
                            (uint)_parms.BusyTimeoutMs);
            // The command interface is reset after every read, before the next call reaches the
            // device.
            _api.ResetCommandInterface();
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Read depends on this region for its slice size, so BeginRange must run first.
            _currentRegion = region;
            //OFFSET = SLICE * PAGE SIZE
            _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
        }


        public void EndRange()
        {
        }

        #region IConsumeDataImplementation
        /// <summary>
        /// The setter changes only the reported SliceSize; Read takes its size from the region.
        /// </summary>
        public long SliceSize { get { return _pageSize; } set { _pageSize = value; } }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional { get { return true; } }

        public bool Enabled { get; set; }
        public string Name { get { return @"Read Secure Silicon Region"; } }
        public bool ModifiesDevice { get { return false; } }
        #endregion

        /// <summary>
        /// Test, Get and Put are stubs returning false or null.
        /// </summary>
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
