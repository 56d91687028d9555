/*
 * Writes, checks or reads the protection-mode byte of the advanced sector protection register,
 * choosing by the job the settings object carries. A program job sends the configured mode with
 * the write opcode and then reads the register back. A verify job only reads it back, and a read
 * job only logs the byte. Both read paths use the one read-command field, and every failure ends
 * the step with a ViperException.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoApi;
using ViperExceptions;
using AlgoFoundation;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Job step for the protection-mode bits of the ASP register. It writes, verifies or reads
    /// depending on the job type. Selecting a mode is one-time, so this step must run last.
    /// </summary>
    [Serializable]
    public class AlgoS25FS512SAspRegister : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly IAlgoFpgaV04 _api;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;

        /// <summary>
        /// Shared by the verify and read paths; the write command is built inside Run with extra
        /// trailing arguments.
        /// </summary>
        private readonly SQspiCommandParameters _readCommand = new SQspiCommandParameters("Read Advanced Sector Protection Register", 0x2B, 1, 0, 1, 0, 0, 0);

        #region IRun
        public string Name => "Security Settings";
        public bool Enabled { get; set; }

        // User Params
        [Configurable("Advanced Sector Protection Selection", ConfigurationAccess.Editable, "See Notes for more info... ", ConfigurationPresentation.ComboBox)]
        public ProtectionType ProtectionTypeSelection { get; set; }
        #endregion

        public AlgoS25FS512SAspRegister(IAlgoFpgaV04 api, AlgoS25FS512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // The configured mode stays persistent protection until the user sets
            // ProtectionTypeSelection.
            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;
        }

        #region IRun Run/Validate/Test
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    var writeCommand = new SQspiCommandParameters("Write Advanced Sector Protection Register", 0x2F, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    // The mode byte first, then 0xFF so that no bit of the upper byte is cleared.
                    spiApiResponse response = _api.WriteCmdFifoData(writeCommand, 0, new byte[] { (byte)ProtectionTypeSelection, 0xFF }, true, true);
                    // A failed write throws before any read-back, with the raw status shown as
                    // eight hex digits.
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.WriteFail, $" Failed to update Protection Type in Advanced Sector Protection Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                    // Reading back catches a write that reports success but leaves different mode
                    // bits in the register.
                    VerifyAspRegister();
                    break;

                case JobOperation.Verify:
                    VerifyAspRegister();
                    break;

                case JobOperation.Read:
                    // Unlike the data learning register step, the byte read here is only logged;
                    // ProtectionTypeSelection keeps its configured value.
                    if (_api.ReadDataFifo(_readCommand, 0, 1, 1, out byte[] results).Fail)
                        throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Advanced Sector Protection Register");
                    Logger.Info($"Read - Advanced Sector Protection Register (Protection Type Mode): 0x{results[0]:X}");
                    break;
            }
        }

        /// <summary>
        /// Only the mode bits 1 and 2 are compared.
        /// </summary>
        private void VerifyAspRegister()
        {
            // Two bytes are read, but only the first is compared and logged.
            if (_api.ReadDataFifo(_readCommand, 0, 1, 2, out byte[] verify).Fail)
                throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Advanced Sector Protection Register");
            // Both sides are masked with 0x06 before comparing, so for a selection byte of 0x06 a
            // device byte of 0xFE passes, while 0xFA fails because it masks to 0x02.
            if (((byte)ProtectionTypeSelection & 0x06) != (verify[0] & 0x06))
                throw new ViperException(ErrorCodes.VerifyFailed, $"Verify Protection Type, Advanced Sector Protection Register - Bit:[7-0] - Expected:0x{(byte)ProtectionTypeSelection:X} - Actual:0x{verify[0]:X}");

            Logger.Info($"Protection Type, Advanced Sector Protection Register - Bit:[7-0] from device:0x{verify[0]:X2}");
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false and adds no entries to errors.
            return false;
        }
        #endregion
    }
}
