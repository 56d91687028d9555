/*
 * Compares device flash against data handed in by the caller, slice by slice. BeginRange and
 * EndRange switch the shared helper into and out of QPI mode when the settings select QPI. Each
 * multi-slice is checked between BeginWrite, which starts the device-side verify, and EndWrite,
 * which collects the result. A failure in either becomes a ViperException with the verify error
 * code.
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
	public class AlgoS25FS512SFlashVerifyOperation : IConsumeData
	{
		private AlgoS25FS512SAlgorithmSettings _parms;
		private AlgoS25FS512SData _dataHelper;
		private readonly IAlgoApi _api;
		private readonly SQspiCommandParameters _verifyOnlyCommand;
		/// <summary>
		/// Two verify commands are held: one is used when the job operation is Program, and the
		/// other for every other job operation.
		/// </summary>
		private readonly SQspiCommandParameters _progVerifyCommand;

		private readonly string _regionName;

		public bool Optional => true;

		public bool Enabled { get; set; }

		public string Name => "Verify";

        public bool ModifiesDevice => false;

		public long SliceSize => _parms.PageSize;

		public AlgoS25FS512SFlashVerifyOperation(IAlgoApi api, AlgoS25FS512SAlgorithmSettings parameters, AlgoS25FS512SData dataHelper, SQspiCommandParameters verifyOnlyCommand, SQspiCommandParameters progVerifyCommand, string regionName)
		{
			_parms = parameters;
			_dataHelper = dataHelper;
			_api = api;
			_verifyOnlyCommand = verifyOnlyCommand;
			_progVerifyCommand = progVerifyCommand;
			_regionName = regionName;

			Enabled = true;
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
			spiApiResponse response;
			// The command is chosen per slice from the current job operation. A Program job
			// verifies with the program-verify command, while Verify or any other job uses the
			// verify-only command.
			if (_parms.JobOperation == JobOperation.Program)
			{
				response = _api.BeginVerifyData(_progVerifyCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
			}
			else 
			{
				response = _api.BeginVerifyData(_verifyOnlyCommand, slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
			}

			if (response.Fail)
			{
				throw new ViperException(ErrorCodes.Job_Verify,
					$"{_regionName} Verify: {slice.SliceOffset} - {response.ResponseString}");
			}
        }

        public void EndWrite(IMultiSlice slice)
        {		
			// A failure here is reported without the slice offset, unlike in BeginWrite.
			spiApiResponse response = _api.EndVerifyData(9000);
			if (response.Fail)
			{
				throw new ViperException(ErrorCodes.Job_Verify,
				  $"{_regionName} Verify {response.ResponseString}");
			}
        }

        public void EndRange()
        {
			if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
			{
				_dataHelper.DisableQpiMode();  
			}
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
