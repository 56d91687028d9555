using System;
using System.Linq;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;

using AlgoApi;

using System.Collections.Concurrent;


namespace MelmeTro.AlgoS70FL01GS
{
	#region "Sector Protection"
	/// <summary>
	/// AlgoS70FL01GSUnlockAndClearPPB
	/// This class provides operation of Unlocking and Clearing PPB
	/// </summary>
	/// <seealso cref="DataIO.Viper.DriverInterface.Driver.IRun" />
	[Serializable()]
	public class AlgoS70FL01GSUnlockAndClearPPB : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private AlgoS70FL01GSData _dataHelper;
		private IAlgoApi _api;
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

		public AlgoS70FL01GSUnlockAndClearPPB(IAlgoApi api, AlgoS70FL01GSAlgorithmSettings algoParameter, AlgoS70FL01GSData dataHelper, DieIndex dieIndex)
		{
			_api = api;
			_parms = algoParameter;
			_dataHelper = dataHelper;
			_dieIndex = dieIndex;
			Enabled = true;
			Name = "Die " + ((uint)dieIndex).ToString() + ": Device Setup";
		}

		/// <summary>
		/// Runs this instance.
		/// </summary>
		public void Run()
		{
			// Every command below goes to the die chosen here.
			_api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);
			//Check if the device is configured in password protection mode
			var status = _api.ReadSpecialData((byte)Command.ReadAspRegister, 1, (uint)PasswordDelay.tPASSUL, 0);
			// The test is true only when bit 2 of the response byte is 0. For example 0xFB passes,
			// while 0xFF or 0x04 does not.
			if ((status.ResponseData[0] | 0xFB) == 0xFB)
			{

				//If the device is in password mode Unlock with UnlockPassword command
				uint status1;
				//Send write enable command
				if (_api.SendCommand(out status1, (byte)Command.WriteEnable, 0, 0, 8) == true)
					System.Console.WriteLine("Write Enable Command Failed Status Value = {0}", status1);

				//Password unlock command followed by the password
				byte[] password1 = { 0xE9 };
				// The stored password is reversed before sending, so the last byte of the setting
				// goes out first.
				byte[] password2 = _dieIndex == DieIndex.DIE_INDEX0 ? _parms.Ref.PasswordDie0.Reverse<byte>().ToArray() : _parms.Ref.PasswordDie1.Reverse<byte>().ToArray();
				// The programming error bit is checked only after a transport success, because a
				// wrong password sets that bit and not r.Fail.
				var r = _api.WriteSpecialMemory(password1, password2, (uint)PasswordDelay.tPASSUL, 8);
				if (r.Fail)
				{
					throw new ViperException(ErrorCodes.OperationFailure, string.Format("Die {0}: Password unlock command failed - Status:0x{1:X8} - {2}  ", (uint)_dieIndex, r.ResponseValue, r.ResponseString));
				}
				else if (_dataHelper.ProgrammingErrorBitIsSet())
				{
					throw new ViperException(ErrorCodes.OperationFailure, string.Format("Die {0}: Device is in Password Protection Mode, Password unlock command failed ", (uint)_dieIndex));
				}
			}

			// Clear the PPB
			var clrPpbCmd = new SQspiCommandParameters("Clear PPB",
				(byte)Command.ClearPPB,
				1,
				1,
				1,
				0,
				0,
				0,
				5, 6, 0xfc, 0, 0xbf);
			// The protection bits are cleared on every run, whether or not password mode was
			// found.
			var clrRet = _api.WriteRegister(clrPpbCmd, 0, 0);
			if (clrRet.Fail)
			{
				throw new ViperException(ErrorCodes.OperationFailure, string.Format("Die {0}: Failed to clear Persistent Protection Bits - Status: {1:X} ", (uint)_dieIndex, clrRet.ResponseValue));
			}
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

		/// <summary>
		/// Test
		/// </summary>
		/// <param name="errors">The errors.</param>
		/// <returns></returns>
		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}

		/// <summary>
		/// Gets the data.
		/// </summary>
		/// <param name="dat">The dat.</param>
		/// <returns></returns>
		public byte[] GetData(byte[] dat)
		{
			return null;
		}
		/// <summary>
		/// Puts the data.
		/// </summary>
		/// <param name="dat">The dat.</param>
		/// <returns></returns>
		public byte[] PutData(byte[] dat)
		{
			return null;
		}

		/// <summary>
		/// Property Get Interface
		/// Not used for this algorithm,
		/// all operations are set through jobOperation Property.
		/// </summary>
		/// <returns>string value;</returns>
		public string Get(string msg)
		{
			return null;
		}

		/// <summary>
		/// Property Put Interface
		/// </summary>
		/// <param name="cmd"></param>
		/// <returns></returns>
		public string Put(string cmd)
		{
			return null;
		}
	}
	#endregion
}
