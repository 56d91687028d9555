/*
 * Programs, verifies or reads back a register value kept as three bytes in PrprRegister, choosing
 * the action from the job operation in the shared settings. For Program, Run packs the three bytes
 * into the top of a 32-bit word, writes it in one command and then calls VerifyRegister.
 * VerifyRegister reads the three bytes back one at a time and compares them with PrprRegister. The
 * Read case reads the same three bytes and replaces PrprRegister with them, so a later verify on
 * the same object compares against what was read. Validate checks that reserved bits are set, and
 * which bits it checks depends on NumUserPages from the settings.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable()]
    public class AlgoS25FL064LPointerRegionProtection : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Default for PrprRegister, with all bits set. The constructor assigns this shared array
        /// itself, so changing its elements in place, rather than assigning a new array, would
        /// change the default for every instance.
        /// </summary>
        private readonly static byte[] _default = new byte[] { 0xFF, 0xFF, 0xFF };

        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;

        /// <summary>
        /// Holds three bytes, most significant first. Run, VerifyRegister and Validate index
        /// elements 0 to 2, so a shorter array throws IndexOutOfRangeException.
        /// </summary>
        [Configurable("Pointer Region Protection Register (Bit: 31-8)",
            ConfigurationAccess.Settable,
            "See Notes for more info... ",
            ConfigurationPresentation.Hexadecimal)]
        public byte[] PrprRegister { get; set; }

        #region Implementation of IRun
        public bool Optional => true;
        public string Name => "Security Settings";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }
        #endregion


        /// <summary>
        /// Starts enabled with the all-ones default, so a step left untouched writes 0xFFFFFFFF.
        /// </summary>
        public AlgoS25FL064LPointerRegionProtection(IAlgoFpgaV04 api, AlgoS25FL064LAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            PrprRegister = _default;
            Enabled = true;
        }


        #region IRun Members
        public void Run()
        {
            // The bytes fill bits 31-8 and the low byte is forced to 0xFF. For example, {0xFF,
            // 0x12, 0x01} gives 0xFF1201FF, and the default gives 0xFFFFFFFF.
            uint regValue = (uint)PrprRegister[0] << 24
                            | (uint)PrprRegister[1] << 16
                            | (uint)PrprRegister[2] << 8
                            | 0xFF;

            // Only Program, Verify and Read do anything; any other job operation leaves both the
            // device and PrprRegister untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        SQspiCommandParameters cmd = new SQspiCommandParameters("Write Pointer Region Protection Register",
                                                                                0xE3, 1, 1, 0x0, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0XFFFFFFFF);

                        // The packed word is passed as the command value with an empty data
                        // buffer. A failed response stops the job with a ProgrammingError before
                        // any read-back happens.
                        spiApiResponse response = _api.WriteCmdFifoData(cmd, regValue, new byte[] { }, true, true);
                        if (response.Fail)
                            throw new ViperException(ErrorCodes.ProgrammingError,
                                $" Failed to Write Pointer Region Protection Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                        // Reads the register back right after the write, so a write the device did
                        // not take surfaces here as a VerifyError.
                        VerifyRegister();
                        break;
                    }

                case JobOperation.Verify:
                    VerifyRegister();
                    break;

                case JobOperation.Read:
                    SQspiCommandParameters rCmd = new SQspiCommandParameters("Read Pointer Region Protection Register", 0x65, 1, 1, 1, 4, 0, 8);

                    // Makes three one-byte reads and uses the first element of each returned
                    // array. Their order matches the byte order of PrprRegister and of the packed
                    // write word.
                    _api.ReadDataFifo(rCmd, 0x3B, 1, 1, out byte[] bit31_24);
                    _api.ReadDataFifo(rCmd, 0x3A, 1, 1, out byte[] bit23_16);
                    _api.ReadDataFifo(rCmd, 0x39, 1, 1, out byte[] bit15_8);

                    Logger.Info($"Read - Pointer Region Protection Register (Bit: 31-8): {bit31_24[0]:X2} {bit23_16[0]:X2} {bit15_8[0]:X2}");

                    // Replaces the configured value with a new array holding what was read, which
                    // leaves the shared default array unchanged.
                    PrprRegister = new byte[] { bit31_24[0], bit23_16[0], bit15_8[0] };

                    break;
            }
        }

        /// <summary>
        /// Uses the same read command and the same three reads as the Read case, then compares the
        /// result with PrprRegister byte by byte. Any mismatch throws a VerifyError whose message
        /// shows both byte strings.
        /// </summary>
        private void VerifyRegister()
        {
            SQspiCommandParameters rCmd = new SQspiCommandParameters("Read Pointer Region Protection Register",
                                                                     0x65, 1, 1, 1, 4, 0, 8);

            _api.ReadDataFifo(rCmd, 0x3B, 1, 1, out byte[] bit31_24);
            _api.ReadDataFifo(rCmd, 0x3A, 1, 1, out byte[] bit23_16);
            _api.ReadDataFifo(rCmd, 0x39, 1, 1, out byte[] bit15_8);

            byte[] actual = new byte[] { bit31_24[0], bit23_16[0], bit15_8[0] };

            if (!actual.SequenceEqual(PrprRegister))
                throw new ViperException(ErrorCodes.VerifyError,
                    $"Verify Error: Pointer Region Protection Register - " +
                    $"Bit: [31-8] - Expected: {_api.CreateStringFromBuffer("", PrprRegister):X2} - " +
                    $"Actual: {_api.CreateStringFromBuffer("", actual):X2} ");
        }
        #endregion

        #region IOperation Members
        /// <summary>
        /// Adds an entry for each reserved bit that is clear and returns true if any entry was
        /// added. With NumUserPages 0x10000, byte 0 must be 0xFF. With 0x8000, byte 0 must be 0xFF
        /// and bit 7 of byte 1 must be set. For any other count, only the low-bit check runs. For
        /// example, {0xFF, 0x7F, 0x01} with 0x8000 adds code 205.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasError = false;

            if (((PrprRegister[0] & 0xFF) != 0xFF) && (_parms.NumUserPages == 0x1_0000))
            {
                errors.Add(new DriverValidationError(204, $"Invalid value - Reserved Bits 31-24 must be '1' - Value:0x{PrprRegister[0]:X2}"));
                hasError = true;
            }
            else if (_parms.NumUserPages == 0x8000)
            {
                if ((PrprRegister[0] & 0xFF) != 0xFF)
                {
                    errors.Add(new DriverValidationError(204, $"Invalid value - Reserved Bits 31-24 must be '1' - Value:0x{PrprRegister[0]:X2}"));
                    hasError = true;
                }

                if ((PrprRegister[1] & 0x80) != 0x80)
                {
                    errors.Add(new DriverValidationError(205, $"Invalid value - Reserved Bit 23 must be '1' - Value:0x{PrprRegister[1]:X2}"));
                    hasError = true;
                }
            }

            // Bit 0 of the last byte is checked for every page count. It reports code 204, the
            // same code as the byte 0 checks.
            if ((PrprRegister[2] & 0x01) != 0x01)
            {
                errors.Add(new DriverValidationError(204, $"Invalid value - Reserved Bit 8 must be '1' - Value:0x{PrprRegister[2]:X2}"));
                hasError = true;
            }
            return hasError;
        }

        /// <summary>
        /// No device test is done here; it always reports no error.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// These data and string hooks do nothing and return null.
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
