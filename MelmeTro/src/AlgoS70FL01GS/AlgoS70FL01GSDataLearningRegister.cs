/*
 * Programs, verifies or reports a single-byte register on one die of the two-die part. Run first
 * sets the second chip select for die 1 and clears it for die 0, then branches on the job
 * operation held in the shared settings. Program writes DataLearningRegister with command 0x43 and
 * then reads it back with 0x41, Verify only reads back and compares, and Read logs the device byte
 * and copies it into DataLearningRegister. That property is the state that links a Read to a later
 * Verify on the same instance. Any other job operation changes only the chip select.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace MelmeTro.AlgoS70FL01GS
{
    /// <summary>
    /// Per-die operation for the 8-bit Data Learning register; a read also stores the device value
    /// in the setting.
    /// </summary>
    [Serializable]
    public class AlgoS70FL01GSDataLearningRegister : IRun, IOperation
    {
        // private variables
        private IAlgoFpgaV04 _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        /// <summary>
        /// Only DIE_INDEX1 turns on the second chip select in Run; the index also appears, cast to
        /// a number, in the name and in every message.
        /// </summary>
        private DieIndex _dieIndex;

        public bool Optional => true;

        public string Name { get; set; }

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        /// <summary>
        /// Serves as the byte written by Program and as the expected value in the verify compare; a
        /// Read replaces it with the device value.
        /// </summary>
        [Configurable("Data Learning Register (Bit: 7-0)", ConfigurationAccess.OperationEdit, "See Notes for more info... ",ConfigurationPresentation.BinaryDown)]
        public byte DataLearningRegister { get; set; }

        /// <summary>
        /// Command 0x41 is used by both the Read branch and the verify read-back, while the write
        /// command 0x43 is given inline in Run.
        /// </summary>
        private byte _readCommand = 0x41;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        /// <summary>
        /// When defaultValue is omitted the setting starts at 0, and the operation is enabled from
        /// construction.
        /// </summary>
        public AlgoS70FL01GSDataLearningRegister(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parameter, DieIndex dieIndex, byte defaultValue = 0)
        {
            _api = api;
            _parms = parameter;
            DataLearningRegister = defaultValue;
            _dieIndex = dieIndex;
            Enabled = true;
            Name = "Die " + (uint)dieIndex + ": Data Learning Register";
        }

        public void Run()
        {
            // Done before the switch so that every command sent below in this call reaches the
            // chosen die.
            _api.EnableChipSelect2((_dieIndex == DieIndex.DIE_INDEX1) ? true : false);

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        // Write Data Learning Register 

                        // build apicommandParms call
                        var apiCommandParams = new SQspiCommandParameters("Write Data Learning Register",   // Name
                            0x43,                // Cmd1Byte
                            1,                     // Cmd1ByteCount
                            0,                    // Cmd1ByteWidth
                            1,                    // Cmd2ByteCount
                            0,                    // AddressWidth
                            0,                    // AddressCount
                            0,                    // DummyByteCount
                            5,                    // DataLaneWidthSelect 5 for 4 lanes
                            6,                    // Command3AndAddressLaneWidthSelect
                            0xFFFFFFFE,           // AddressValue
                            0,                    // PrefetchEnable
                            0xFFFFFFFF);          // DummyDataValue 

                        // The register is written as a single byte.
                        var ret = _api.WriteCmdFifoData(apiCommandParams, 0, new byte[] { DataLearningRegister });
                        // A failed write throws before any read-back, with the status shown as
                        // eight hex digits.
                        if (ret.Fail)
                        {
                            throw new ViperException(ErrorCodes.ProblemWritingData,
                                string.Format("Die {0}: Failed to write Data Learning Register - Status:0x{1:X8} - {2}  ",
                                    (uint) _dieIndex, ret.ResponseValue, ret.ResponseString));
                        }
                        // A read-back always follows the write so the value is confirmed on the
                        // device.
                        VerifyDataLearningRegister();                        
                    }
                    break;
                case JobOperation.Verify:
                    {
                        VerifyDataLearningRegister();
                        break;
                    }

                case JobOperation.Read:
                    {
                        // read and get data from Die
                        SQspiCommandParameters apiCommandParms = new SQspiCommandParameters("Read Data Learning Register", // name
                            _readCommand, // Cmd1Byte 
                            1,                     // Cmd1ByteCount
                            0,                     // Cmd1ByteWidth
                            1,                     // Cmd2ByteCount
                            0,                     // AddressWidth
                            0,                     // AddressCount
                            0);                    // DummyByteCount

                        // Requests a single byte; on failure it throws before data is touched, so
                        // data[0] is only read after a successful transfer.
                        if (_api.ReadDataFifo(apiCommandParms, 0, 1, 1, out byte[] data).Fail)
                        {
                            throw new ViperException(ErrorCodes.ProblemReadingData, $"Die {(uint)_dieIndex}: Failed to Read Data Learning Register");
                        }
                        // X2 pads the byte, so a value of 0x5 is logged as 05.
                        Logger.Info($"Die {((uint)_dieIndex)}: Read - Data Learning Register: {data[0]:X2}");
                        // Copying the read value into the setting makes a later verify compare
                        // against what the device held.
                        DataLearningRegister = data[0];
                        break;
                    }
            }
        }
        /// <summary>
        /// Repeats the same one-byte read as the Read branch but leaves DataLearningRegister
        /// unchanged and requires all eight bits to match; for example, a setting of 0x34 against a
        /// device byte of 0x35 throws DataVerifyFailed.
        /// </summary>
        private void VerifyDataLearningRegister()
        {
            var apiCommandParmsRead = new SQspiCommandParameters("Read Data Learning Register", // name
                _readCommand, // Cmd1Byte 
                1,                     // Cmd1ByteCount
                0,                     // Cmd1ByteWidth
                1,                     // Cmd2ByteCount
                0,                     // AddressWidth
                0,                     // AddressCount
                0);                    // DummyByteCount

            if (_api.ReadDataFifo(apiCommandParmsRead, 0, 1, 1, out byte[] data).Fail)
            {
                throw new ViperException(ErrorCodes.ProblemReadingData, $"Die {(uint)_dieIndex}: Failed to Read Data Learning Register");
            }
            // Logged before the compare, so the device value is recorded even when the check below
            // then fails.
            Logger.Info($"Data Learning Register value from device: {data[0]:X2}");

            if (DataLearningRegister != data[0])
            {
                // Both values use X without padding, so 0x0A appears as 0xA in the message.
                throw new ViperException(ErrorCodes.DataVerifyFailed, 
                    string.Format("Die {0}: Data Learning Register - Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    (uint) _dieIndex, DataLearningRegister, data[0]));
            }
        }
        /// <summary>
        /// Adds no errors and returns false, so any byte value is accepted as a setting.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Like Validate, reports no problem.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put all return null whatever is passed in.
        /// </summary>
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
