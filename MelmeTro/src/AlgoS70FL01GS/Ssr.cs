using System;
using System.Linq;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoFoundation;
using System.Threading;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;

using AlgoApi;

namespace MelmeTro.AlgoS70FL01GS
{
	#region "Otp Region"

	#region Otp Region programming
	/// <summary>
	/// AlgoS70FL01GSSsrWrite
	/// This class provides write Otp  data to the target device.
	/// </summary>
	/// <seealso cref="DataIO.Viper.DriverInterface.Driver.ISliceOperation" />
	[Serializable()]
	public class SsrWriteOperation : IConsumeData , ISliceOperation
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		SQspiCommandParameters _writeCommand;
		DieIndex _dieIndex;
		AlgoS70FL01GSAlgorithmSettings _parms;
		IAlgoFpgaV04 _api;
		private bool _enabled = true;
		byte[] _writeBuffer;

		public string Name
		{
			get;
			set;
		}
		public bool Optional
		{
			get
			{
				return true;
			}
		}

		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_enabled = value;
			}
		}

		public bool ModifiesDevice
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// get the slice size
		/// </summary>
		/// <value>
		/// The size of the slice.
		/// </value>
		public long SliceSize
		{
			get { return _parms.OtpPageSize; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SsrWriteOperation" /> class.
		/// </summary>
		/// <param name="api">The api.</param>
		/// <param name="parameters">The parameters.</param>
		/// <param name="writeCommand">The write command.</param>
		/// <param name="dieIndex">Index of the die.</param>
		public SsrWriteOperation(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parameters, SQspiCommandParameters writeCommand, DieIndex dieIndex)
		{
			_parms = parameters;
			_api = api;
			_writeCommand = writeCommand;
			_enabled = true;
			// One page-sized buffer is reused for every page write, so each write sends exactly
			// OtpPageSize bytes.
			_writeBuffer = new byte[_parms.OtpPageSize];
			_dieIndex = dieIndex;
			Name = "Die " + ((uint)_dieIndex).ToString() + ": Program Secure Silicon Region";
		}

		/// <summary>
		/// Method to be executed prior to programming secure silicon operation
		/// Nothing to do here
		/// </summary>
		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{

		}

		/// <summary>
		/// This method is called when write command is executed.
		/// </summary>
		/// <param name="slice"></param>
		public void BeginWrite(IMultiSlice slice)
		{
			// Selects the second chip select only for die 1, so every following command in this
			// call goes to that die.
			_api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);
			// A single slice at offset 0 covers only page 0, which this operation never writes, so
			// there is nothing to send.
			if (slice.SliceOffset == 0 && slice.NumberOfSlices == 1) return;

			// i is the absolute page number and runs from SliceOffset up to SliceOffset +
			// NumberOfSlices - 1.
			for (uint i = (uint)slice.SliceOffset; i < (slice.NumberOfSlices + slice.SliceOffset); i++)
			{
				//start at offset 0 rather than page 0
				uint j = (uint)(i - slice.SliceOffset);
				//page 0 is not programmed
				if (i == 0)
					continue;

				// Source offset uses j, the page index relative to the slice, because slice.Data
				// begins at SliceOffset. With a 256-byte page, SliceOffset 2 and i 3, this copies
				// bytes 256..511 of the slice to device address 768.
				Array.Copy(slice.Data, j * _parms.OtpPageSize, _writeBuffer, 0, _parms.OtpPageSize);

				//write data to hardware
				_api.WriteCmdFifoData(_writeCommand, (uint)(i * _parms.OtpPageSize), _writeBuffer, true, true);

			}
		}

		/// <summary>
		/// This method is called when end of processing the write buffer.
		/// </summary>
		/// <param name="slice"></param>
		public void EndWrite(IMultiSlice slice)
		{

		}

		/// <summary>
		/// This method is called when end of processing the write buffer.
		/// </summary>
		public void EndRange()
		{
		}

		/// <summary>
		/// Unwanted operation
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		/// <summary>
		/// Test operation
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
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
	#endregion

	#region Otp Region Verify
	/// <summary>
	/// AlgoS70FL01GSSsrVerify
	/// This class provides verify Otp  data to the target device.
	/// </summary>
	[Serializable()]
	public class SsrVerifyOperation : IConsumeDataV3
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		SQspiCommandParameters _readCommand;
		AlgoS70FL01GSAlgorithmSettings _parms;
		IAlgoFpgaV04 _api;
		DieIndex _dieIndex;
		private bool _enabled = true;
		public bool Optional
		{
			get
			{
				return true;
			}
		}

		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_enabled = value;
			}
		}

		public string Name
		{
			get;
			set;
		}

		public bool ModifiesDevice
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// get the slice size
		/// </summary>
		/// <value>
		/// The size of the slice.
		/// </value>
		public long SliceSize
		{
			get { return _parms.OtpPageSize; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SsrVerifyOperation" /> class.
		/// </summary>
		/// <param name="api">The api.</param>
		/// <param name="parameters">The parameters.</param>
		/// <param name="readCommand">The read command.</param>
		/// <param name="dieIndex">Index of the die.</param>
		public SsrVerifyOperation(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parameters, SQspiCommandParameters readCommand, DieIndex dieIndex)
		{
			_parms = parameters;
			_api = api;
			_readCommand = readCommand;
			_enabled = true;
			_dieIndex = dieIndex;
			Name = "Die " + ((uint)_dieIndex).ToString() + ": Verify Secure Silicon Region";
		}

		/// <summary>
		/// Method to be executed prior to programming secure silicon operation
		/// Nothing to do here
		/// </summary>
		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{

		}

		/// <summary>
		/// This method is called when write command is executed.
		/// </summary>
		/// <param name="slice"></param>
		public void BeginWrite(IMultiSlice slice)
		{
			_api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);
			// A single slice at offset 0 is page 0 only, and verify skips page 0, so no read is
			// made.
			if (slice.SliceOffset == 0 && slice.NumberOfSlices == 1) return;

			byte[] readBuffer;
			// Every page of the slice is read, starting at the slice's first page, so each page is
			// compared.
			_api.ReadDataFifo(_readCommand, (uint)(slice.SliceOffset * _parms.OtpPageSize), 1, (uint)(slice.NumberOfSlices * _parms.OtpPageSize), out readBuffer);

			// Compares in 4-byte words; a page size that is not a multiple of 4 would make the
			// last Array.Copy run past the buffer.
			for (uint i = 0; i < readBuffer.Length; i += 4)
			{
				//skip first page
				uint add = (uint)(i + slice.SliceOffset * _parms.OtpPageSize);
				// add is the absolute device address. Any word below OtpPageSize lies in page 0,
				// which is never compared, so it always passes.
				if (add < _parms.OtpPageSize) continue;

				byte[] actual = new byte[4];
				byte[] expected = new byte[4];
				Array.Copy(slice.Data, i, expected, 0, 4);
				Array.Copy(readBuffer, i, actual, 0, 4);

				// Throws on the first differing word, so the message reports only the first
				// mismatch.
				if (!Enumerable.SequenceEqual(actual, expected))
					throw new ViperException(ErrorCodes.DriverData, String.Format("Die {0}: Otp - Verify - Address: {1:X} - Expected: {2} Actual: {3}", (uint)_dieIndex, add, _api.CreateStringFromBuffer("", expected), _api.CreateStringFromBuffer("", actual)));
			}
		}

		/// <summary>
		/// This method is called when end of processing the write buffer.
		/// </summary>
		/// <param name="slice"></param>
		public void EndWrite(IMultiSlice slice)
		{

		}

		/// <summary>
		/// This method is called when end of processing the write buffer.
		/// </summary>
		public void EndRange()
		{

		}

		public void EndRange(int[] rangeCrcs)
		{

		}

		/// <summary>
		/// Unwanted operation
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		/// <summary>
		/// Test operation
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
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
	#endregion

	#region Otp Region BlankCheck
	/// <summary>
	/// AlgoS70FL01GSSsrBlankCheck
	/// This class provides blank check Otp data to the target device.
	/// </summary>
	/// <seealso cref="DataIO.Viper.DriverInterface.Driver.IOperation" />
	[Serializable()]
	public class SsrBlankCheckOperation : IRepeatDataV3
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		SQspiCommandParameters _readCommand;
		byte[] _buffer;
		AlgoS70FL01GSAlgorithmSettings _parms;
		DieIndex _dieIndex;
		IAlgoFpgaV04 _api;
		private bool _enabled = true;
		public bool Optional
		{
			get { return true; }
		}

		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_enabled = value;
			}
		}

		public string Name
		{
			get;
			set;
		}
		public bool ModifiesDevice
		{
			get
			{
				return false;
			}
		}
		/// <summary>
		/// get the slice size
		/// </summary>
		/// <value>
		/// The size of the slice.
		/// </value>
		public long SliceSize
		{
			get { return _parms.OtpPageSize; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SsrBlankCheckOperation" /> class.
		/// </summary>
		/// <param name="api">The api.</param>
		/// <param name="parameters">The parameters.</param>
		/// <param name="readCommand">The read command.</param>
		/// <param name="dieIndex">Index of the die.</param>
		public SsrBlankCheckOperation(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parameters, SQspiCommandParameters readCommand, DieIndex dieIndex)
		{
			_parms = parameters;
			_api = api;
			_readCommand = readCommand;
			_enabled = true;
			_dieIndex = dieIndex;
			Name = "Die " + ((uint)dieIndex).ToString() + ": Blank Check Secure Silicon Region";
			// Fill the buffer with 0xFF; the sequencer compares each page against this as
			// RepeatData.
			_buffer = new byte[_parms.OtpPageSize];
			for (int i = 0; i < _parms.OtpPageSize; i++)
				_buffer[i] = 0xFF;
		}

		/// <summary>
		/// Method to be executed prior to programming secure silicon operation
		/// Nothing to do here
		/// </summary>
		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{

		}

		/// <summary>
		/// This method is called when write command is executed.
		/// </summary>
		/// <param name="slice"></param>
		public void BeginWrite(IMultiSlice slice)
		{
			//Make sure the lock bits are not set, then blank check the data
			_api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);
			// A single slice at offset 0 covers only page 0, which has neither a lock bit check
			// nor a data check here.
			if (slice.SliceOffset == 0 && slice.NumberOfSlices == 1) return;

			long start = slice.SliceOffset;
			long count = slice.NumberOfSlices;

			//skip lock byte check for first page
			if (slice.SliceOffset == 0)
			{
				// Page 0 gets no lock bit check, so the loop starts at page 1 and runs one page
				// fewer.
				start = start + 1;
				count = count - 1;
			}

			// Check that the lock bit is not set in the corresponding lock byte
			for (uint i = (uint)start; i < count + start; i++)
			{
				// Each lock byte holds the bits for eight pages, from 0x10 for pages 0-7 up to
				// 0x13 for pages 24 and above.
				uint addr = GetAddressOfLockByte(i);

				byte[] readBuffer;
				// Reads one byte at a time, so one read is made for each page in the range.
				_api.ReadDataFifo(_readCommand, addr, 1, 1, out readBuffer);

				// j is i mod 8, the bit for this page inside its lock byte; for page 10, j is 2 in
				// byte 0x11.
				long j = i - ((i / 8) * 8);
				int lockByteVal = readBuffer[0];
				// A bit cleared to 0 means that page is locked; a set bit means it can still be
				// programmed.
				if ((lockByteVal & (1 << (int)j)) == 0)
				{
					throw new ViperException(ErrorCodes.OperationFailure, String.Format("Die {0}: Lock bit set for Otp region at address 0x{1:X} - 0x{2:X}, Lock byte address: 0x{3:X}, Lock bit index: {4}, Lock byte value: {5:X}", (uint)_dieIndex, i * _parms.OtpPageSize, (i * _parms.OtpPageSize) + (_parms.OtpPageSize - 1), addr, j, readBuffer[0]));
				}
			}

			byte[] readBuffer2;
			// Unlike verify, this reads every page in the slice at once, NumberOfSlices *
			// OtpPageSize bytes.
			_api.ReadDataFifo(_readCommand, (uint)(slice.SliceOffset * _parms.OtpPageSize), 1, (uint)(slice.NumberOfSlices * _parms.OtpPageSize), out readBuffer2);

			for (uint i = 0; i < readBuffer2.Length; i += 4)
			{
				//skip first page
				uint add = (uint)(i + slice.SliceOffset * _parms.OtpPageSize);
				// Words below OtpPageSize lie in page 0 and are not blank checked.
				if (add < _parms.OtpPageSize) continue;

				byte[] actual = new byte[4];
				byte[] expected = new byte[4] { 0xFF, 0xFF, 0xFF, 0xFF };
				Array.Copy(readBuffer2, i, actual, 0, 4);
				if (!Enumerable.SequenceEqual(actual, expected))
					throw new ViperException(ErrorCodes.OperationFailure, String.Format("Die {0}: Otp - Blank Check - Address: {1:X} - Expected: {2} Actual: {3}", (uint)_dieIndex, add, _api.CreateStringFromBuffer("", expected), _api.CreateStringFromBuffer("", actual)));
			}
		}

		/// <summary>
		/// page is absolute; any page from 24 up, including values past the region, maps to 0x13.
		/// </summary>
		private uint GetAddressOfLockByte(long page)
		{
			if (page <= 7) return 0x10;
			if (page <= 15) return 0x11;
			if (page <= 23) return 0x12;
			return 0x13;
		}

		/// <summary>
		/// This method is called when end of processing the write buffer.
		/// </summary>
		/// <param name="slice"></param>
		public void EndWrite(IMultiSlice slice)
		{

		}

		/// <summary>
		/// This method is called when end of processing the write buffer.
		/// </summary>
		public void EndRange()
		{
		}

		public void EndRange(int[] rangeCrcs)
		{

		}

		/// <summary>
		/// Unwanted operation
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		/// <summary>
		/// Test operation
		/// </summary>
		/// <param name="errors"></param>
		/// <returns></returns>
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


		/// <summary>
		/// The length that the sequencer should repeat the check
		/// </summary>
		public long RepeatLength
		{
			// The setter is empty on purpose so the repeat length always stays one OTP page.
			get { return _parms.OtpPageSize; }
			set
			{
			}
		}

		/// <summary>
		/// Check against pattern of 0xFF
		/// </summary>
		public byte[] RepeatData
		{
			get
			{
				return _buffer;
			}
			// Assignments are ignored, so the pattern always stays all 0xFF.
			set
			{

			}
		}
	}
	#endregion

	#region Otp Region Read
	/// <summary>
	/// AlgoS70FL01GSSsrRead
	/// This class provides read Otp data from the target device.
	/// </summary>
	/// <seealso cref="DataIO.Viper.DriverInterface.Driver.IProduceData" />
	[Serializable()]
	class SsrReadOperation : IProduceData
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		IAlgoFpgaV04 _api;
		DieIndex _dieIndex;

		AlgoS70FL01GSAlgorithmSettings _parms;
		IMemoryRegion _currentRegion;
		SQspiCommandParameters _readCommand;
		long _pageSize;
		uint _startOffset;

		/// <summary>
		/// Initializes a new instance of the <see cref="SsrReadOperation" /> class.
		/// </summary>
		/// <param name="api">The api.</param>
		/// <param name="parameters">The parameters.</param>
		/// <param name="readCommand">The read command.</param>
		/// <param name="dieIndex">Index of the die.</param>
		public SsrReadOperation(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parameters, SQspiCommandParameters readCommand, DieIndex dieIndex)
		{
			_api = api;
			_parms = parameters;
			_pageSize = _parms.OtpPageSize;
			_readCommand = readCommand;
			_dieIndex = dieIndex;
			Enabled = true;
			Name = "Die " + ((uint)_dieIndex).ToString() + ": Read Secure Silicon Region";
		}

		/// <summary>
		/// Read the specified data slice.
		/// This method is executed when read command is issued.
		/// </summary>
		/// <param name="dataSlice">The data slice.</param>
		public void Read(IMultiSlice dataSlice)
		{
			_api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);

			// Offset, count and slice size are passed through as they are. _startOffset from
			// BeginRange is not used in this call.
			_api.ReadData(_readCommand,
				(uint)dataSlice.SliceOffset,
				(uint)dataSlice.NumberOfSlices,
				(uint)_currentRegion.SliceSizeBytes,
				(uint)_currentRegion.SliceSizeBytes,
				dataSlice.Data,
				(uint)_parms.BusyTimeoutMs);

			// The command interface is reset after each read before the next operation.
			_api.ResetCommandInterface();
		}

		/// <summary>
		/// Begins the range.
		/// </summary>
		/// <param name="region">The region.</param>
		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
			_currentRegion = region;
			// Start byte address of the range, for example slice index 3 with a 256-byte page
			// gives 768.
			_startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
		}

		/// <summary>
		/// Ends the range.
		/// </summary>
		public void EndRange()
		{

		}

		/// <summary>
		/// Gets the size of the slice.
		/// </summary>
		/// <value>
		/// The size of the slice.
		/// </value>
		public long SliceSize
		{
			get { return _pageSize; }
			set { _pageSize = value; }
		}

		/// <summary>
		/// Validates the specified errors.
		/// </summary>
		/// <param name="errors">The errors.</param>
		/// <returns></returns>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public bool Optional
		{
			get { return true; }
		}

		public bool Enabled
		{
			get;
			set;
		}

		public string Name
		{
			get;
			set;
		}

		public bool ModifiesDevice
		{
			get { return false; }
		}

		/// <summary>
		/// Test operation
		/// </summary>
		/// <param name="errors"></param>
		/// <returns>false</returns>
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
	#endregion
	#endregion

	#region Otp Region Settings
	/// <summary>
	/// AlgoS70FL01GSSsrLockBits
	/// This class provides operation of Locking Otp  data .
	/// </summary>
	/// <seealso cref="DataIO.Viper.DriverInterface.Driver.IRun" />
	[Serializable()]
	public class AlgoS70FL01GSSsrLockBits : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private AlgoS70FL01GSData _dataHelper;
		private IAlgoFpgaV04 _api;
		DieIndex _dieIndex;
		AlgoS70FL01GSAlgorithmSettings _parms;

		public bool Optional
		{
			get { return true; }
		}
		public string Name { get; set; }
		public bool ModifiesDevice
		{
			get
			{
				return true;
			}
		}
		public bool RunSerial
		{
			get
			{
				return false;
			}
		}
		public bool Enabled
		{
			get;
			set;
		}

		public AlgoS70FL01GSSsrLockBits(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings algoParameter, AlgoS70FL01GSData dataHelper, DieIndex dieIndex)
		{
			_api = api;
			_parms = algoParameter;
			_dataHelper = dataHelper;
			_dieIndex = dieIndex;
			Enabled = true;
			Name = "Die " + ((uint)dieIndex).ToString() + ": Secure Silicon Region Settings";
		}

		/// <summary>
		/// Programs, verifies or reads back the lock bytes of the
		/// secure silicon region, depending on the job operation.
		/// </summary>
		public void Run()
		{
			// Every case below talks to the die chosen here.
			_api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);
			switch (_parms.JobOperation)
			{
				case JobOperation.Program:
					// After programming, the lock bytes are read back at once, so a failed program
					// shows up in the same run.
					ProgramLockBytes();
					VerifyLockBytes();
					break;
				case JobOperation.Verify:
					VerifyLockBytes();
					break;
				case JobOperation.Read:    //Security silicon region setting read back
					{
						var cmd = new SQspiCommandParameters("Read OTP Region",
							(byte)Command.ReadOTPRegion,
							1,
							1,
							1,
							(uint)(_parms.Support4ByteAddressing ? 4 : 3),
							0,
							8);
						byte[] readBytes;
						// The four lock bytes at 0x10-0x13 are read in one go for logging only;
						// nothing is compared here.
						_api.ReadDataFifo(cmd, 0x10, 1, 4, out readBytes);
						Logger.Info("Die {0}: Lock byte value at address 0x10 - 0x:{1:X}", (uint)_dieIndex, readBytes[0]);
						Logger.Info("Die {0}: Lock byte value at address 0x11 - 0x:{1:X}", (uint)_dieIndex, readBytes[1]);
						Logger.Info("Die {0}: Lock byte value at address 0x12 - 0x:{1:X}", (uint)_dieIndex, readBytes[2]);
						Logger.Info("Die {0}: Lock byte value at address 0x13 - 0x:{1:X}", (uint)_dieIndex, readBytes[3]);
						break;
					}
			}
		}

		/// <summary>
		/// Compares each of the four lock bytes with the value set for this die, and throws on the
		/// first one that differs.
		/// </summary>
		private void VerifyLockBytes()
		{

			var command = new SQspiCommandParameters("Read OTP Region",
				(byte)Command.ReadOTPRegion,
				1,
				1,
				1,
				(uint)(_parms.Support4ByteAddressing ? 4 : 3),
				0,
				8);

			byte[] readBytes;
			_api.ReadDataFifo(command, 0x10, 1, 4, out readBytes);

			// Die 0 uses the SecureSiliconRegionDie0 settings and any other die uses Die1; the
			// same choice is made in every check below.
			if (readBytes[0] != (byte)((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X10.Value)
				throw new ViperException(ErrorCodes.DriverData,
					String.Format("Die {0}: Lock Byte at Address 0x10, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
					(uint)_dieIndex,
					((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X10.Value,
					readBytes[0]));
			if (readBytes[1] != (byte)((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X11.Value)
				throw new ViperException(ErrorCodes.DriverData,
					String.Format("Die {0}: Lock Byte at Address 0x11, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
					(uint)_dieIndex,
					((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X11.Value,
					readBytes[1]));
			if (readBytes[2] != (byte)((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X12.Value)
				throw new ViperException(ErrorCodes.DriverData,
					String.Format("Die {0}: Lock Byte at Address 0x12, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
					(uint)_dieIndex,
					((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X12.Value,
					readBytes[2]));
			if (readBytes[3] != (byte)((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X13.Value)
				throw new ViperException(ErrorCodes.DriverData,
					String.Format("Die {0}: Lock Byte at Address 0x13, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
					(uint)_dieIndex,
					((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X13.Value,
					readBytes[3]));
		}

		private void ProgramLockBytes()
		{
			var cmd = new SQspiCommandParameters("Write Region Lock Bits",
			   (byte)Command.WriteRegionLockBits,
			   1,
			   1,
			   1,
			   (uint)(_parms.Support4ByteAddressing ? 4 : 3),
			   0,
			   0,
			   5, 6, 0xfe, 0, 0xff);

			// All four lock bytes are written from 0x10 in one command, in order 0x10, 0x11, 0x12,
			// 0x13.
			_api.WriteCmdFifoData(cmd, 0x10, new byte[] {
				(byte)((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X10.Value,
				(byte)((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X11.Value,
				(byte)((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X12.Value,
				(byte)((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).OtpLockBits0X13.Value,
				}, true, true);

			// A set programming error bit is cleared here and not thrown, so any failure is caught
			// by the verify that follows.
			if (_dataHelper.ProgrammingErrorBitIsSet())
				_dataHelper.ResetStatusRegister();
		}


		/// <summary>
		/// Validate
		/// </summary>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			// The lock bit operation turns itself on or off from this die's settings each time
			// Validate runs; Validate still returns false.
			Enabled = ((uint)_dieIndex == 0 ? _parms.Ref.SecureSiliconRegionDie0 : _parms.Ref.SecureSiliconRegionDie1).SsrLockBitProgrammingEnabled;

			return false;
		}

		/// <summary>
		/// Test
		/// </summary>
		/// <param name="errors">The errors.</param>
		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public byte[] GetData(byte[] dat)
		{
			return null;
		}
		public byte[] PutData(byte[] dat)
		{
			return null;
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
	#endregion
}
