/*
 * Sets, checks or reports the protection-mode byte of the device's Advanced Sector Protection
 * register, choosing the action from the job operation in the settings. Program sends the selected
 * ProtectionType byte followed by 0xFF with command 0x2F, then reads the register back through
 * VerifyAspRegister. Verify performs only that read-back, and Read logs the first byte read with
 * command 0x2B. Every failed API response becomes a ViperException, so the job stops at the first
 * failing step.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoApi;
using ViperExceptions;
using AlgoFoundation;

namespace MelmeTro.AlgoS25FL512S
{
    [Serializable]
	public class AlgoS25FL512SAspRegister : IRun, DataIO.Viper.DriverInterface.Driver.IOperation
	{

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
		private AlgoS25FL512SAlgorithmSettings _parms;

		/// <summary>
		/// Each value is the full byte written to the register; the three values differ only in bit
		/// 1 and bit 2, which are the only bits VerifyAspRegister compares.
		/// </summary>
		public enum ProtectionType
		{
            [System.ComponentModel.Description("0xFF: No ASP Protection Mode (Default)")]
            DefaultPersistentProtection = 0xFF, // 1111 1111
            [System.ComponentModel.Description("0xFD: Select Persistent Protection Mode (OTP)")]
            PersistentProtectionMode = 0xFD, // 1111 1101
            [System.ComponentModel.Description("0xFB: Select Password Protection Mode (OTP)")]
            PasswordProtectionMode = 0xFB // 1111 1011
        }
  
        /// <summary>
        /// Read command shared by the Read case and VerifyAspRegister; the password-register
        /// operation reads the same register with its own copy of 0x2B.
        /// </summary>
        private byte _readAspRegCommand = 0x2B;


        #region IRun
        // General properties
        public bool Optional => true;
		public string Name { get { return "Security Settings"; } }
		public bool ModifiesDevice { get{ return true; } }
		public bool RunSerial { get { return false; } }
		public bool Enabled { get; set; }

		// User Params
		[Configurable("Advanced Sector Protection Selection", ConfigurationAccess.Editable, "See Notes for more info... ", ConfigurationPresentation.ComboBox)]
		public ProtectionType ProtectionTypeSelection { get; set; }

        #endregion IRun
        #region IRun Initialize

        public AlgoS25FL512SAspRegister(AlgoApi.IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parms)
		{
			_api = api;
			_parms = parms;

			// -- Initialize IRun Parameters
			Enabled = true;

            // The default selection is the no-protection value 0xFF, so an unchanged setting
            // writes 0xFF and expects bits 1 and 2 set on read-back.
            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;
		}

		#endregion IRun Initialize
		#region IRun Run/Validate/Test

		public void Run()
		{

			// Job operations other than Program, Verify and Read match no case and do nothing.
			switch(_parms.JobOperation)
			{
				case JobOperation.Program:
                    SQspiCommandParameters srWriteCmd = new SQspiCommandParameters("Write Advanced Sector Protection Register",
                                                            0x2F,
                                                            1, 0, 1, 0, 0, 0,
                                                            5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                    // The first byte carries the selected mode; the second byte is always sent as
                    // 0xFF.
                    byte[] data = new byte[] { (byte)ProtectionTypeSelection, 0xFF };

                    AlgoApi.spiApiResponse response = _api.WriteCmdFifoData(srWriteCmd, 0, data, true, true);

                    // A failed write throws before the read-back, so VerifyAspRegister runs only
                    // after the write was reported as successful.
                    if(response.Fail)
                        throw new ViperException(AlgoFoundation.ErrorCodes.WriteFail, $" Failed to update Protection Type in Advanced Sector Protection Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                    VerifyAspRegister();
                    break;

                case JobOperation.Verify:

                    VerifyAspRegister();
                    break;

				case JobOperation.Read:
                    SQspiCommandParameters srReadCmd = new SQspiCommandParameters("Read Advanced Sector Protection Register",
                                                            _readAspRegCommand,
                                                            1, 0, 1, 0, 0, 0);
                    byte[] results;

                    // Only one byte is read here, whereas VerifyAspRegister requests two.
                    response = _api.ReadDataFifo(srReadCmd, 0, 1, 1, out results);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Advanced Sector Protection Register - " + response.ResponseString);
                    
                    Logger.Info($"Read - Advanced Sector Protection Register (Protection Type Mode): 0x{results[0]:X}");
                    break;
			}
		}

		private void VerifyAspRegister()
		{
            SQspiCommandParameters srReadVerifyCmd = new SQspiCommandParameters("Read Advanced Sector Protection Register",
                                                            _readAspRegCommand,
                                                            1, 0, 1, 0, 0, 0);
            byte[] verify;

            // Two bytes are requested, but only verify[0] is compared and logged.
            AlgoApi.spiApiResponse response = _api.ReadDataFifo(srReadVerifyCmd, 0, 1, 2, out verify); // 2 bytes

            if (response.Fail)
                throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Advanced Sector Protection Register - " + response.ResponseString);

            // Masking with 0x06 keeps bits 1 and 2, where the modes differ; e.g. selection 0xFD
            // gives 0x04, a device byte of 0xFD also gives 0x04 and passes, while a device byte of
            // 0xFF gives 0x06 and fails. Differences in other bits do not fail the check.
            if (((byte)ProtectionTypeSelection & 0x06) != (verify[0] & 0x06))
                throw new ViperException(ErrorCodes.VerifyFail, $"Verify Protection Type, Advanced Sector Protection Register - Bit:[7-0] - Expected:0x{(byte)ProtectionTypeSelection:X} - Actual:0x{verify[0]:X}");


            Logger.Info($"Protection Type, Advanced Sector Protection Register - Bit:[7-0] from device:0x{verify[0]:X2}");

        }

        /// <summary>
        /// There is no setting to check here; returning false lets the job continue.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
		{
            return false;
		}

		public virtual bool Test (Collection<DriverValidationError> errors)
		{
            return false;
		}
		#endregion // IRun Run/Validate/Test

		#region IRun Utility

		/// <summary>
		/// The data and string exchange members of the interface do nothing in this operation and
		/// return null.
		/// </summary>
		public byte[]	GetData(byte[] dat)
			{ return null; }
		public byte[]	PutData(byte[] dat)
			{ return null; }
		public string	Get(string msg)
			{ return null; }
		public string	Put(string cmd)
			{ return null; }
		#endregion // IRun Utility

	}
}
