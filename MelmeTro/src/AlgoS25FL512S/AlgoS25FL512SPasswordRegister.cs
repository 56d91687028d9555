/*
 * Programs, verifies or reports the device's 8-byte one-time-programmable password register,
 * choosing the action from the job operation in the settings. Each action first reads the ASP
 * register through PasswordProtectionModeEnabled; when password protection mode is on, Program and
 * Verify do nothing and Read only logs. Program writes only when a non-default password is
 * configured and the device still reads all 0xFF, and it verifies afterwards. ReadPasswordRegister
 * reverses the device bytes and the write reverses the user bytes, so Password stays in user
 * order. Validate checks the length and copies Password into the reference settings.
 */
using System;
using System.Linq;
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
    public class AlgoS25FL512SPasswordRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
		private AlgoS25FL512SAlgorithmSettings _parms;


        /// <summary>
        /// This is the same ASP read command as in AlgoS25FL512SAspRegister; here it is used only
        /// to test for password protection mode.
        /// </summary>
        private byte _readAspRegCommand = 0x2B;   
        private byte _readPassRegCommand  = 0xE7;  
        private byte _writePassRegCommand = 0xE8;  

        private const string PASS_HELP_TEXT = "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
                                              "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
                                              "If the device is in password protection mode, the correct password must be provided to unlock programming of the Persistant Protectin bits.";

        /// <summary>
        /// All 0xFF stands for an unprogrammed password register: it is the default setting and the
        /// device value that allows a write.
        /// </summary>
        private static byte[] _defaultPassword = new byte[] {0xFF, 0xFF, 0xFF, 0xFF,
                                                             0xFF, 0xFF, 0xFF, 0xFF };

        // For IRun
        #region IRun

        // General properties
        public bool Optional => true;
        public string Name { get { return "Security Settings"; } }
		public bool ModifiesDevice { get{ return true; } }
		public bool RunSerial { get { return false; } }
		public bool Enabled { get; set; }


        // User Params

        [Configurable("Password Register bits (63-0)", ConfigurationAccess.Editable, PASS_HELP_TEXT, ConfigurationPresentation.HexString)]
		public byte[] Password { get; set; }

        #endregion
        #region IRun Initialize
        public AlgoS25FL512SPasswordRegister(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parms)
		{
			_api = api;
			_parms = parms;
            
            // -- Initialize IRun Parameters
            Password = _defaultPassword;
			Enabled = true;
		}
		#endregion // IRun Initialize
		#region IRun Run/Validate/Test
		public void Run()
		{
			// Job operations other than Program, Verify and Read match no case and do nothing.
			switch(_parms.JobOperation)
			{
				case JobOperation.Program:

                    // i.e. If the passwords wirite word is obstensibly all 0x00's or 0xFF's 
                    //      after having been written already, then this routine should skip over 
                    //      the write... UNLESS the device programmed is requesting the only write...
                    // This is a flow control issue that is specific to the device type and
                    //      behavior, so this instance will implement modified flow control.
                    if(!PasswordProtectionModeEnabled())
                    {

                        // Both conditions must hold; e.g. a configured non-default password is
                        // written to a device still reading all 0xFF, but a device already holding
                        // any other value skips the write.
                        if((!_defaultPassword.SequenceEqual(Password)                       // no default password requested
                            && _defaultPassword.SequenceEqual(ReadPasswordRegister())) )    // default password is currently written
                        {
                            var passwordBytes =  Password.Reverse().ToArray();      // A virtual copy of the byte array with the byte order reversed

                            // OTP Password section unprogrammed, ready to be written
                            SQspiCommandParameters srWriteCmd = new SQspiCommandParameters("Write Password Register",
                                                                                    _writePassRegCommand,
                                                                                    1, 0, 1, 0, 0, 0,
                                                                                    5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                            AlgoApi.spiApiResponse response = _api.WriteCmdFifoData(srWriteCmd, 0, passwordBytes, true, false);

                            if (response.Fail)
                                throw new ViperException(ErrorCodes.WriteFail, $" Failed to write Password Register :0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                        }
                        // Verification runs whether or not a write happened, so a device that
                        // already holds a password passes only when Password matches it.
                        VerifyPasswordRegister();
                    } // Password Protection Mode Enabled fence
                    break;

				case JobOperation.Verify:
                    if(!PasswordProtectionModeEnabled())
                    {
                        VerifyPasswordRegister();
                    }
                    break;

				case JobOperation.Read:

                    if (!PasswordProtectionModeEnabled())
                    { 
                        var pass = ReadPasswordRegister();

                        if(_defaultPassword.SequenceEqual(pass))
                            Logger.Info($"Read - Password Register is not written");
                        else
                            Logger.Info($"Read - Password Register is written");

                        // Read replaces the configured Password with the value from the device, in
                        // user order.
                        Password = pass;
                    }
                    else
                    {
                        Logger.Info($"Password protection mode is enabled, unable read password register");
                    }


                    break;
            }
        } // End Run
    
        /// <summary>
        /// Compares the configured Password with the normalized read; any difference in length or
        /// bytes throws a verify failure.
        /// </summary>
        private void VerifyPasswordRegister()
        {
            var passData = ReadPasswordRegister();

            if (!Password.SequenceEqual(passData))
            throw new ViperException(ErrorCodes.VerifyFail, $"Verify Password Register - Bit:[64-0] - Expected password does not match device ");
        }

        /// <summary>
        /// Reads all 8 bytes and returns them reversed, the inverse of the reversal Program applies
        /// before writing.
        /// </summary>
        private byte[] ReadPasswordRegister()
        {
            SQspiCommandParameters srReadCmd = new SQspiCommandParameters("Read Password",
                                                                            _readPassRegCommand,
                                                                            1, 0, 1, 0, 0, 0);
            
            AlgoApi.spiApiResponse response = _api.ReadDataFifo(srReadCmd, 0, 1, 8, out byte[] passwordBytes);

            if (response.Fail)
                throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Password Register - " + response.ResponseString);
            
            // normalize the order of the result bytes
            return passwordBytes.Reverse().ToArray();
        }

        private bool PasswordProtectionModeEnabled()
        {
            AlgoApi.SQspiCommandParameters srReadAspCmd = new AlgoApi.SQspiCommandParameters("Read ASP Register",
                                                            _readAspRegCommand,
                                                            1, 0, 1, 0, 0, 0);
            // Two bytes are requested; only the first is tested.
            AlgoApi.spiApiResponse response = _api.ReadDataFifo(srReadAspCmd, 0, 1, 2, out byte[] results);

            if (response.Fail)
                throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Advanced Sector Protection Register - " + response.ResponseString);

            // & binds before |, so this is ((results[0] & 0x0F) | 0xFB) == 0xFB, which holds
            // exactly when bit 2 of the ASP byte is 0. E.g. 0xFB gives 0x0B | 0xFB = 0xFB (true),
            // while 0xFF and 0xFD both give 0xFF (false).
            return (results[0] & 0x0F | (byte)AlgoS25FL512SAspRegister.ProtectionType.PasswordProtectionMode) == (byte)AlgoS25FL512SAspRegister.ProtectionType.PasswordProtectionMode;
        }

        public bool Validate (Collection<DriverValidationError> errors)
		{
            // The password must be exactly 8 bytes; returning true aborts the job.
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(200, $"Invalid Password Register definition length, Password Register definition must be {_defaultPassword.Length} bytes in length. " +
                                                          $"Current Password register definition length: {Password.Length}"));
                return true; // abort
            }

            // Only a password of valid length reaches _parms.Ref.Password.
            _parms.Ref.Password = Password;
            return false;
		}

		public virtual bool Test (Collection<DriverValidationError> errors)
		{
            return false;
		}

		#endregion // IRun Run/Validate/Test

		#region IRun Utility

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
