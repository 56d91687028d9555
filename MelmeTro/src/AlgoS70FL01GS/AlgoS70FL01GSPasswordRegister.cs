/*
 * Handles one die's 64-bit password register according to the job operation. Program writes the
 * configured Password only when it is not the all-0xFF default and the device register still reads
 * all 0xFF, then verifies. Verify only compares, and Read copies the device value into Password
 * and logs whether the register was ever written. Each path first selects the die's chip select
 * and reads the ASP register, and skips the work when password protection mode is on. Validate
 * requires an 8-byte Password and passes it to the shared settings under the matching die.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS70FL01GS
{
    [Serializable]
    public class AlgoS70FL01GSPasswordRegister : IRun
    {
        public AlgoS70FL01GSPasswordRegister(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parms, DieIndex dieIndex)
        {
            _api = api;
            _parms = parms;
            _dieIndex = dieIndex;

            // Password starts as the default, so an untouched configuration means there is no
            // password to program.
            Password = _defaultPassword;
            Enabled = true;
            Name = $"Die {(uint)dieIndex}: Security Settings";
        }

        //IRun
        public bool Optional => true;
        public string Name { get; set; }
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        //Runtime settings
        [Configurable("Password Register bits (63-0)", ConfigurationAccess.ReadWriteAlways, "See Notes for more info... ", ConfigurationPresentation.LumenXAll)]
        public byte[] Password { get; set; }

        //Command constants
        private byte _readAspRegCommand = 0x2B;
        private byte _readPassRegCommand = 0xE7;
        private byte _writePassRegCommand = 0xE8;

        public void Run()
        {
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        // When protection mode is on, Program ends silently here instead of
                        // reading or writing the register.
                        if (PasswordProtectionModeEnabled())
                            return;

                        //Only write Password Register if the desired password doesn't already match the device
                        if (!System.Linq.Enumerable.SequenceEqual(Password, _defaultPassword) && System.Linq.Enumerable.SequenceEqual(ReadPasswordRegister(), _defaultPassword))
                        {
                            // The device byte order is the reverse of Password: Password
                            // {0x01..0x08} goes out with 0x08 first, and ReadPasswordRegister
                            // reverses again so comparisons line up.
                            byte[] reverseBytes = Password.Reverse().ToArray();

                            SQspiCommandParameters writeCommand = new SQspiCommandParameters("Write Password Register", _writePassRegCommand, 1, 0, 1, 0, 0, 0,
                                5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                            spiApiResponse status = _api.WriteCmdFifoData(writeCommand, 0, reverseBytes, true, false);

                            if (status.Fail)
                                throw new ViperException(ErrorCodes.FpgaFailure, $"Die {(uint)_dieIndex}: Failed to write Password Register :0x{status.ResponseValue:X8} - {status.ResponseString}  ");
                        }
    
                        // This runs whether or not a write happened, so Program also catches a
                        // mismatch with a register that was already written.
                        VerifyPasswordRegister();
                        return;
                    }

                case JobOperation.Verify:
                    {
                        if (PasswordProtectionModeEnabled())
                            return;

                        VerifyPasswordRegister();
                        return;
                    }

                case JobOperation.Read:
                    {
                        if (PasswordProtectionModeEnabled())
                        {
                            Logger.Info($"Die {(uint)_dieIndex}: Password protection mode is enabled, unable read password register");
                            return;
                        }

                        byte[] data = ReadPasswordRegister();
                        if (System.Linq.Enumerable.SequenceEqual(data, _defaultPassword))
                            Logger.Info($"Die {(uint)_dieIndex}: Read - Password Register is not written");
                        else
                            Logger.Info($"Die {(uint)_dieIndex}: Read - Password Register is written");

                        // The configured Password is replaced by what the device returned, so
                        // later users of this object see the device value.
                        Password = data;
                        return;
                    }
            }
        }

        /// <summary>
        /// Throws VerifyDataFailure, showing the expected and actual buffers, when the device
        /// register differs from Password in any byte.
        /// </summary>
        private void VerifyPasswordRegister()
        {
            byte[] data = ReadPasswordRegister();

            if (!System.Linq.Enumerable.SequenceEqual(Password, data))
                throw new ViperException(ErrorCodes.VerifyDataFailure, $"Die {(uint)_dieIndex}: Verify Password Register - Bit:[64-0] - {_api.CreateStringFromBuffer("Expected: ", Password)} - {_api.CreateStringFromBuffer("Actual: ", data)} ");
        }

        private byte[] ReadPasswordRegister()
        {
            SQspiCommandParameters readCommand = new SQspiCommandParameters("Read Password", _readPassRegCommand, 1, 0, 1, 0, 0, 0);
            // Reads 8 bytes, the register's full 64 bits.
            _api.ReadDataFifo(readCommand, 0, 1, 8, out byte[] data);
            return data.Reverse().ToArray();
        }

        private bool PasswordProtectionModeEnabled()
        {
            SQspiCommandParameters readCommand = new SQspiCommandParameters("Read ASP Register", _readAspRegCommand, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(readCommand, 0, 1, 2, out byte[] data);
            // Because & binds tighter than |, only bit 2 of the first ASP byte decides the result.
            // 0xFB gives 0x0B|0xFB = 0xFB, which returns true; 0xFF gives 0x0F|0xFB = 0xFF, which
            // returns false. A cleared bit 2 is therefore treated as protection mode on.
            return (byte)(data[0] & 0x0F | 0xFB) == 0xFB;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returning true after adding the error signals failed validation; a wrong length also
            // keeps Password out of the shared settings.
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(200, $"Die {(uint)_dieIndex}: Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {Password.Length}"));
                return true;
            }

            // Any die index other than DIE_INDEX0 is stored in the die 1 slot.
            if (_dieIndex == DieIndex.DIE_INDEX0)
                _parms.Ref.PasswordDie0 = Password;
            else
                _parms.Ref.PasswordDie1 = Password;

            return false;
        }

        /// <summary>
        /// Shared by all instances; it serves both as the unwritten-register pattern and as the
        /// length every Password must match.
        /// </summary>
        private static byte[] _defaultPassword = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private DieIndex _dieIndex;
        private AlgoS70FL01GSAlgorithmSettings _parms;
    }
}
