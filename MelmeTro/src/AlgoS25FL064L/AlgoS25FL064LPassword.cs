/*
 * Programs, verifies or reads the 8-byte password register, keeping the configured Password in the
 * reverse of the order the bytes travel to and from the device. Each job operation first checks
 * the ASP register; when its bit 2 is clear the device is in password protection mode, and the
 * register is neither written nor read. Validate checks the length and, on success, copies
 * Password into the shared settings, where the block-lock clearing operation picks it up for its
 * unlock command.
 */
using AlgoApi;
using MelmeTro.AlgoS25FL064L;
using System.Linq;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable]
    public class AlgoS25FL064LPassword : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;

        /// <summary>
        /// All-0xFF is treated as the unprogrammed value: Program writes only while the device
        /// still reads this, and Read reports it as not written. The constructor assigns this same
        /// array to Password, not a copy of it.
        /// </summary>
        private static byte[] _defaultPassword = new byte[] {0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF};

        private const string PASS_HELP_TEXT = "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
            "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
            "If the device is in password protection mode, the correct password must be provided to unlock programming of the Persistant Protectin bits.";
        public bool Optional => true;
        public string Name => "Security Settings";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        [Configurable(name: "Password Register (Bit: 63-0)",
            access: ConfigurationAccess.DEVICE | ConfigurationAccess.WRITEONLY,
            note: PASS_HELP_TEXT,
            presentation: ConfigurationPresentation.Text)]
        public byte[] Password { get; set; }

        public AlgoS25FL064LPassword(IAlgoFpgaV04 api, AlgoS25FL064LAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Password = _defaultPassword;
            Enabled = true;
        }

        /// <summary>
        ///     Program/Read Password and Verify
        /// </summary>
        public void Run()
        {
            // Any other job operation matches no case and does nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // Write Password Register if in Proper mode
                    if (PasswordProtectionModeEnabled())
                    {
                        // Returns without writing or verifying once protection mode is on, so a
                        // Program job in that mode passes this step without checking the register.
                        return;
                    }

                    // Writes only when a non-default password is configured and the device still
                    // holds the default. If the device already has a password, nothing is written,
                    // and the verify below fails unless the configured value matches it.
                    if (!Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                    {
                        //Program password
                        var password = Password.Reverse().ToArray();
                        var cmd = new SQspiCommandParameters("Write Password Register", 0xE8, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        var ret = _api.WriteCmdFifoData(cmd, 0, password);
                        if (ret.Fail)
                            throw new ViperException(ErrorCodes.FpgaFail, string.Format(" Failed to write Password Register :0x{0:X8} - {1}  ", ret.ResponseValue, ret.ResponseString));
                    }

                    // Runs after every Program outside protection mode, even when nothing was
                    // written. For example, a default configured password against an unwritten
                    // device compares all-0xFF with all-0xFF and passes.
                    VerifyPasswordRegister();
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
                        var cfg = ReadPasswordRegister();
                        if (cfg.SequenceEqual(_defaultPassword))
                            Logger.Info("Read - Password Register is not written");
                        else
                            Logger.Info("Read - Password Register is written");
                        // Replaces the configured value with the bytes read, so a later Program or
                        // Verify on this same instance uses the device's password.
                        Password = cfg;
                    }
                    else
                    {
                        Logger.Info("Password protection mode is enabled, unable read password register");
                    }
                    break;
            }
        }

        /// <summary>
        ///     Verify Password Register Value
        /// </summary>
        private void VerifyPasswordRegister()
        {
            var buff = ReadPasswordRegister();
            // SequenceEqual compares length and then every byte in order; any difference throws.
            if (!Password.SequenceEqual(buff))
                throw new ViperException(ErrorCodes.VerifyFail, 
                    "Verify Password Register - Bit:[64-0] - Password does not match ");
        }

        /// <summary>
        ///     Read Password Register value and returns 8 bytes in little endian format  
        /// </summary>
        /// <returns></returns>
        private byte[] ReadPasswordRegister()
        {
            var cmd = new SQspiCommandParameters("Read Password", 0xE7, 1, 0, 1, 0, 0, 1);
            // Eight bytes are requested and then reversed before returning, so the first byte
            // received ends up last.
            _api.ReadDataFifo(cmd, 0, 1, 8, out var buff);

            return buff.Reverse().ToArray();
        }

        private bool PasswordProtectionModeEnabled()
        {
            // Uses the same opcode as the IRP register reads in the other operations; only bit 2
            // of the first byte is examined.
            var cmd = new SQspiCommandParameters("Read ASP Register", 0x2B, 1, 0, 1, 0, 0, 1);
            _api.ReadDataFifo(cmd, 0, 1, 2, out var asp);

            // A clear bit 2 means protection mode. For example, 0xFB reads as enabled and 0xFF as
            // not, matching PasswordProtectionMode 0xFB in the IRP operation.
            return (asp[0] & 0x04) == 0 ? true : false;
        }

        /// <summary>
        ///     Validates the Password Register definition is 8 bytes in length
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Returns true when an error was added. Any length other than 8, including empty, is
            // reported with code 210, and the shared settings keep their previous password.
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(210, 
                    string.Format("Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {0}", Password.Length)));
                return true;
            }
            // The block-lock clearing operation sends this copy as its unlock password, so
            // Validate must succeed before that operation runs for the configured value to be
            // used.
            _parms.Ref.Password = Password;                       
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
