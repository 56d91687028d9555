/*
 * Checks that flash pages are erased by running the device's verify sequence against a page-sized
 * buffer of 0xFF bytes. BeginRange and EndRange bracket a range, switching the shared data helper
 * into QPI mode and back when the settings select QPI. Each multi-slice is checked between
 * BeginWrite and EndWrite. A failed response from either call is raised as a ViperException with
 * the blank-check error code and the region name.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;

namespace MelmeTro.AlgoS25FS512S
{
    [Serializable]
    public class AlgoS25FS512SFlashBlankCheckOperation : IRepeatDataV3
    {
        private AlgoS25FS512SAlgorithmSettings _parms;
        private AlgoS25FS512SData _dataHelper;
        private readonly IAlgoApi _api;
        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;
		/// <summary>
		/// Expected erased content: PageSize bytes of 0xFF, built once in the constructor and
		/// returned by RepeatData.
		/// </summary>
		byte[] buffer;

		public bool Optional => true;
        public bool Enabled { get; set; }
        public string Name => "Blank Check";
        public bool ModifiesDevice => false;
		public long SliceSize => _parms.PageSize;

		/// <summary>
		/// Both repeat properties are derived from the settings and the buffer, and their setters
		/// discard any assigned value.
		/// </summary>
		public long RepeatLength { get => _parms.PageSize; set { } }
		public byte[] RepeatData { get => buffer; set { } }

		public AlgoS25FS512SFlashBlankCheckOperation(IAlgoApi api, AlgoS25FS512SAlgorithmSettings parameters, AlgoS25FS512SData dataHelper, SQspiCommandParameters readCommand, string regionName)
		{
			_parms = parameters;
			_dataHelper = dataHelper;
			_api = api;
			_readCommand = readCommand;
			_regionName = regionName;
			Enabled = true;

			buffer = new byte[_parms.PageSize];
			for (int i = 0; i < _parms.PageSize; i++)
			{
				buffer[i] = 0xFF;
			}
		}

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
			if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
			{
				_dataHelper.EnableQpiMode();  
			}
        }

        public void BeginWrite(IMultiSlice slice)
        {
			// Starts the verify for slice.NumberOfSlices pages beginning at slice.SliceOffset,
			// using the read command given at construction. PageSize is passed both as the page
			// size and, through SliceSize, as the slice size.
			var response = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
			if (response.Fail)
			{
				throw new ViperException(ErrorCodes.Job_EraseBlankCheck,
					$"{_regionName} BlankCheck: {slice.SliceOffset} - {response.ResponseString}");
			}
        }

        public void EndWrite(IMultiSlice slice)
        {
			var response = _api.EndVerifyData(9000);
			if (response.Fail)
			{
				throw new ViperException(ErrorCodes.Job_EraseBlankCheck,
					$"{_regionName} Blank Check {response.ResponseString}");
			}
        }

        public void EndRange()
        {
			if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
			{
				_dataHelper.DisableQpiMode();  
			}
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
