/*
 * Programs, verifies or reads the device's 8-byte password register, depending on the job
 * operation in the shared settings. Each branch first reads the ASP register and leaves the
 * password alone when password protection mode is reported as enabled. Password keeps its bytes in
 * the user's order, and they are reversed on both write and read, so Password and the device value
 * compare directly. Validate checks the configured length and copies the password into the
 * settings reference.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;

namespace MelmeTro.AlgoS25FS512S
{
    [Serializable]
    public class AlgoS25FS512SPasswordRegister : IRun
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private AlgoS25FS512SAlgorithmSettings _parms;
        /// <summary>
        /// Eight 0xFF bytes. The constructor assigns this same array to Password, so an
        /// unconfigured password compares equal to it.
        /// </summary>
        private static byte[] _defaultPassword = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        private const string PASS_HELP_TEXT =
            "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
            "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
            "If the device is in password protection mode, the correct password must be provided to unlock programming of the Persistant Protectin bits.";

		public bool Optional => true;

		public string Name =>  "Security Settings";

		public bool ModifiesDevice => true;

		public bool RunSerial => false;

		public bool Enabled { get; set; }

        [Configurable(Description = "Password Register bits (63-0)", Access = ConfigurationAccess.DirectRw, HelpText = PASS_HELP_TEXT,Presentation = ConfigurationPresentation.Hex)]
        public byte[] Password { get; set; } 

        private Byte _readAspRegCommand = 0x2B;
        private Byte _readPassRegCommand = 0xE7;
		private Byte _writePassRegCommand = 0xE8;

        public AlgoS25FS512SPasswordRegister(IAlgoApi api, AlgoS25FS512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Password = _defaultPassword;
            Enabled = true;
        }

        public void Run()
        {
            // Job operations other than Program, Verify and Read fall through without touching the
            // device.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    if (!PasswordProtectionModeEnabled())
                    {
                        // A write happens only under default persistent protection, when the
                        // configured password differs from the default and the register still
                        // reads as all 0xFF. Otherwise Program only verifies.
                        if ((_parms.ProtectionMode == ProtectionType.DefaultPersistentProtection) &&
                            !Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                        {
                            uint statusValue;
                            // 0x06 is the write enable opcode. A true return is only logged to the
                            // console, and the write still proceeds.
                            if (_api.SendCommand(out statusValue, 0x06,0,0,8))
                            {
                                Console.WriteLine("Write Enable Command Failed Status Value = {0}", statusValue);
                            }

                            // The password is reversed before sending: Password {0x01,...,0x08}
                            // goes out with 0x08 first and 0x01 last.
                            var passwordTx = Password.Reverse().ToArray();
                            var response = _api.WriteSpecialMemory(new byte[]{_writePassRegCommand}, passwordTx,10, 8);
                            if (response.Fail)
                            {
                                throw new ViperException(ErrorCodes.Cypress_S25_Security,
                                    $" Failed to write Password Register :0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                            }
                        }
                        VerifyPasswordRegister();
                    }
                    break;

                case JobOperation.Verify:
                    if (!PasswordProtectionModeEnabled())
                    {
                        VerifyPasswordRegister();
                    }
                    break;

                case JobOperation.Read:
                    if (!PasswordProtectionModeEnabled())
                    {
                        var rxPassword = ReadPasswordRegister();
                        Logger.Info("Read - Password Register");
                        // In a Read job, the configured Password is replaced by the device value,
                        // which makes it available through the configurable property.
                        Password = rxPassword;
                    }
                    else
                    {
                        Logger.Info("Password protection mode is enabled, unable read password register");
                    }
                    break;
            }
        }

        private void VerifyPasswordRegister()
        {
            var rxPassword = ReadPasswordRegister();
            Logger.Info("Password Register value read from device");
            if (!Password.SequenceEqual(rxPassword))
            {
                throw new ViperException(ErrorCodes.Job_Verify,
                    $"Verify Password Register - Bit:[64-0] - {_api.CreateStringFromBuffer("Expected: ", Password)} - {_api.CreateStringFromBuffer("Actual: ", rxPassword)} ");
            }
        }

        private byte[] ReadPasswordRegister()
        {
            // Reads 0x08 bytes with command 0xE7 and reverses them into Password order.
            return _api.ReadSpecialData(_readPassRegCommand, 0x08, 0x0a, 0).ResponseData.Reverse().ToArray();
        }

        private bool PasswordProtectionModeEnabled()
        {
            //Check if ASP Register bits 2 and 1 are both 0
            var rxData = _api.ReadSpecialData(_readAspRegCommand, 0x02, 0x0a, 0).ResponseData[0];
            // True only when bit 2 (0x04) of the first ASP byte is clear, because OR with 0xFB
            // leaves 0xFB only then and other bits do not matter. For example, 0x02 gives true and
            // 0x06 gives false.
            return (rxData | 0xFB) == 0xFB;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns true to signal a validation error after one is added. A correct 8-byte
            // password is copied to the settings reference, and false is returned.
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError((int) ErrorCodes.InvalidConfiguration,
                    $"Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {Password.Length}"));
                return true;
            }
            else
            {
                _parms.Ref.Password = Password;
            }
            return false;
        }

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
}
