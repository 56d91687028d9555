/*
 * Writes, checks or reads the one-byte data learning register, choosing by the job in the shared
 * settings. A program job writes DataLearningRegister with opcode 0x43 and then reads it back
 * through the same check a verify job uses. A read job copies the device byte into
 * DataLearningRegister. A failed read or write ends the step with a ViperException.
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
    /// Job step for the one-byte non-volatile data learning register. It writes, verifies or reads
    /// depending on the job type.
    /// </summary>
    [Serializable]
    public class AlgoS25FS512SDataLearningRegister : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly IAlgoFpgaV04 _api;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;

        private readonly SQspiCommandParameters _readCommand = new SQspiCommandParameters("Read Data Learning Register", 0x41, 1, 0, 1, 0, 0, 0);

        #region IRun Properties
        public string Name => "Data Learning Register";
        public bool Enabled { get; set; }

        // User Params
        [Configurable("Data Learning Register (Bit: 7-0)", ConfigurationAccess.Editable, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte DataLearningRegister { get; set; }
        #endregion

        /// <summary>
        /// defaultValue seeds DataLearningRegister, so the caller that builds this step picks the
        /// starting pattern; it is 0x00 when omitted.
        /// </summary>
        public AlgoS25FS512SDataLearningRegister(IAlgoFpgaV04 api, AlgoS25FS512SAlgorithmSettings parameter, byte defaultValue = 0x00)
        {
            _api = api;
            _parms = parameter;
            DataLearningRegister = defaultValue;
            Enabled = true;
        }

        #region IRun Run/Validate/Test
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    var writeCommand = new SQspiCommandParameters("Write Data Learning Register", 0x43, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    // The single configured byte is the whole payload, and status polling and
                    // error checking are both on.
                    spiApiResponse response = _api.WriteCmdFifoData(writeCommand, 0, new byte[] { DataLearningRegister }, true, true);
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.WriteFail, $" Failed to write Data Learning Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                    // Reading back after the write catches a register that did not take the value
                    // even though the write reported success.
                    VerifyDataLearningRegister();
                    break;

                case JobOperation.Verify:
                    VerifyDataLearningRegister();
                    break;

                case JobOperation.Read:
                    if (_api.ReadDataFifo(_readCommand, 0, 1, 1, out byte[] results).Fail)
                        throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Data Learning Register");
                    Logger.Info($"Read - Data Learning Register: {results[0]:X2}");
                    // Storing the device byte makes the configurable hold what the chip holds, so
                    // anything that reads the property after a read job sees that value instead of
                    // the default.
                    DataLearningRegister = results[0]; // update parameter
                    break;
            }
        }

        private void VerifyDataLearningRegister()
        {
            if (_api.ReadDataFifo(_readCommand, 0, 1, 1, out byte[] results).Fail)
                throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Data Learning Register");
            // The device value is logged before the comparison, so it appears in the log even when
            // verification fails.
            Logger.Info($"Data Learning Register value from device: {results[0]:X2} ");
            // All eight bits must match; for example, 0xA5 configured against 0xA4 read fails.
            if (DataLearningRegister != results[0])
                throw new ViperException(ErrorCodes.VerifyFailed, $"Data Learning Register - Bit:[7-0] - Expected:0x{DataLearningRegister:X} - Actual:0x{results[0]:X} ");
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion
    }
}
