/*
 * Programs, verifies or reads the 32-bit AutoBoot register of one die, chosen by the job operation
 * in the shared settings. The value comes from the four-byte AutoBootReg setting, which depends on
 * the job-level Enabled setting and whose length Validate checks. Program reverses the bytes in
 * place, writes them through the command FIFO, restores the order and reads back through
 * VerifyRegister. Verify runs only that read-back, and Read only logs the value. Read failures,
 * write failures and byte mismatches throw ViperException.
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
    [Serializable]
    public class AlgoS70FL01GSAutoBootRegister : IRun, IOperation
    {
        // private variables
        private IAlgoFpgaV04 _api;
        private DieIndex _dieIndex;
        private AlgoS70FL01GSAlgorithmSettings _parms;


        public bool Optional => true;

        public string Name { get; set; }

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        /// <summary>
        /// Starts false in the constructor; the AutoBootReg setting is tied to it being true.
        /// </summary>
        [Configurable("Set AutoBoot Register Settings - Enable", ConfigurationAccess.JobEdit, "To enable or disable the AutoBoot Register Settings")]
        public bool Enabled { get; set; }

        [Configurable("AutoBoot Register (Bit: 31-0)", ConfigurationAccess.OperationEdit, "See Notes for more info... ", ConfigurationPresentation.Password)]
        [DependentConfigurable("Set AutoBoot Register Settings - Enable", Condition.Equals, true)]
        public byte[] AutoBootReg { get; set; }

        /// <summary>
        /// Command bytes for writing and reading the register; the read byte is used by both the
        /// Read path and VerifyRegister.
        /// </summary>
        private byte _writeRegisterCommand = 0x15;
        private byte _readRegisterCommand = 0x14;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        /// <summary>
        /// Four zero bytes that serve both as the starting value of AutoBootReg and as the required
        /// length in Validate.
        /// </summary>
        private static readonly byte[] _default = new byte[4] { 0, 0, 0, 0 };

        public AlgoS70FL01GSAutoBootRegister(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parameter, DieIndex dieIndex)
        {
            _api = api;
            _parms = parameter;
            _dieIndex = dieIndex;
            Enabled = false;
            Name = "Die " + (uint)dieIndex + ": AutoBoot Register Setup";
            // AutoBootReg starts as the same static array, not a copy. The in-place reversals in
            // Run therefore act on that shared instance until a new array is configured.
            AutoBootReg = _default;
        }

        public void Run()
        {
            // Chip select 2 is used only for DIE_INDEX1; every other die index uses the first chip
            // select.
            _api.EnableChipSelect2((_dieIndex == DieIndex.DIE_INDEX1) ? true : false);

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        // build apiCommandParms
                        SQspiCommandParameters apiCommandParams = new SQspiCommandParameters("Write AutoBoot Register",
                            _writeRegisterCommand, // Cmd1Byte 
                            1,                     // Cmd1ByteCount
                            0,                     // Cmd1ByteWidth
                            1,                     // Cmd2ByteCount
                            0,                     // AddressWidth
                            0,                     // AddressCount
                            0,                     // DummyByteCount
                            5,                    // DataLaneWidthSelect 5 for 4 lanes
                            6,                    // Command3AndAddressLaneWidthSelect
                            0xFFFFFFFE,           // AddressValue
                            0,                    // PrefetchEnable
                            0xFFFFFFFF);          // DummyDataValue 

                        // swap bytes before writing
                        Array.Reverse(AutoBootReg);
                        // The write gets the reversed bytes, so a setting of 12-34-56-78 goes out
                        // as 78-56-34-12.
                        var ret = _api.WriteCmdFifoData(apiCommandParams, 0, AutoBootReg);
                        // Restores the original byte order before the result is checked, so the
                        // later compare and any later run see the value as configured.
                        Array.Reverse(AutoBootReg);
                        if (ret.Fail)
                        {
                            throw new ViperException(ErrorCodes.ProblemWritingData, $" Failed to write AutoBoot Register - Status:0x{ret.ResponseValue:X8} - {ret.ResponseString}");
                        }
                        // Program only succeeds if the four bytes read back equal the setting.
                        VerifyRegister();
                        break;
                    }
                case JobOperation.Verify:
                    {
                        VerifyRegister();
                        break;
                    }
                case JobOperation.Read:
                    {
                        SQspiCommandParameters apiCommandParmsRead = new SQspiCommandParameters("Read AutoBoot Register",
                            _readRegisterCommand, // Cmd1Byte 
                            1,                     // Cmd1ByteCount
                            0,                     // Cmd1ByteWidth
                            1,                     // Cmd2ByteCount
                            0,                     // AddressWidth
                            0,                     // AddressCount
                            0);                    // DummyByteCount


                        byte[] readDataRegister;
                        // Four bytes are read and reversed to the same order as the setting.
                        var ret = _api.ReadDataFifo(apiCommandParmsRead, 0, 1, 4, out readDataRegister);
                        if (ret.Fail)
                        {
                            throw new ViperException(ErrorCodes.ProblemReadingData, "Failed to Read AutoBoot Register - " + ret.ResponseString);
                        }
                        Array.Reverse(readDataRegister);
                        // BitConverter.ToString prints the bytes as dash-separated hex pairs, for
                        // example 12-34-56-78.
                        Logger.Info($"Die {((uint)_dieIndex)}: Read - AutoBoot Register - Bit:[31-0]: {BitConverter.ToString(readDataRegister)}");
                        break;
                    }
            }
        }
        /// <summary>
        /// Reads four bytes with the read command, reverses them and compares them one by one with
        /// AutoBootReg. The first differing byte throws DataVerifyFailed with both full values, and
        /// a full match is logged. With a setting of 12-34-56-78, the read must return 78-56-34-12
        /// before reversal to pass.
        /// </summary>
        private void VerifyRegister()
        {
            SQspiCommandParameters apiCommandParmsRead = new SQspiCommandParameters("Read AutoBoot Register",
                _readRegisterCommand, // Cmd1Byte 
                1,                     // Cmd1ByteCount
                0,                     // Cmd1ByteWidth
                1,                     // Cmd2ByteCount
                0,                     // AddressWidth
                0,                     // AddressCount
                0);                    // DummyByteCount

            var ret = _api.ReadDataFifo(apiCommandParmsRead, 0, 1, 4, out byte[] readDataRegister);
            if (ret.Fail)
            {
                throw new ViperException(ErrorCodes.ProblemReadingData, "Failed to Read AutoBoot Register - " + ret.ResponseString);
            }

            Array.Reverse(readDataRegister);
            // The loop runs over the device data length and indexes AutoBootReg by the same index;
            // Validate makes sure the setting holds four bytes.
            for (int i = 0; i < readDataRegister.Length; i++)
            {
                if (AutoBootReg[i] != readDataRegister[i])
                {
                    throw new ViperException(ErrorCodes.DataVerifyFailed, "AutoBoot Register - Bit:[31-0] - Expected:0x" + BitConverter.ToString(AutoBootReg) + " - Actual:0x" + BitConverter.ToString(readDataRegister));
                }
            }

            Logger.Info("AutoBoot Register value from device: " + BitConverter.ToString(readDataRegister));
        }

        /// <summary>
        /// Only the length is checked. It returns true when it added an error and false otherwise;
        /// a 3-byte setting, for example, adds error 200 naming length 3 and returns true.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            if (AutoBootReg.Length != _default.Length)
            {
                errors.Add(new DriverValidationError(200, $"Die {(uint)_dieIndex}: Invalid AutoBoot Register definition length, AutoBoot Register definition must be {_default.Length} bytes in length. " +
                                                          $"Current AutoBoot Register definition length: {AutoBootReg.Length}"));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Test adds nothing and returns false, and the data and message exchange members below
        /// return null.
        /// </summary>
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
