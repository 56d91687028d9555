/*
 * Run switches on the JobOperation in the shared settings at the moment it is called. Program
 * sends the configured byte with opcode 0x43 and then calls the verify helper, which reads one
 * byte with the read opcode and compares it with the property. Read logs the device byte and
 * stores it in the configurable property, so a later Program or Verify on the same instance uses
 * that value. Any failed driver response throws a ViperException, and job types other than the
 * three handled do nothing.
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
    /// <summary>
    /// Job step for the one-byte data learning register. It writes, verifies or reads depending on
    /// the job type.
    /// </summary>
    [Serializable]
    public class AlgoS25FL512SDataLearningRegister : IRun, DataIO.Viper.DriverInterface.Driver.IOperation
	{

		/// <summary>
		/// Static, so every instance of this step logs through one logger.
		/// </summary>
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		/// <summary>
		/// Both fields are set only by the constructor and are used on every call to Run.
		/// </summary>
		private IAlgoFpgaV04 _api;
		private AlgoS25FL512SAlgorithmSettings _parms;

        /// <summary>
        /// The Read case and the verify helper both use this opcode, so both read the same
        /// register.
        /// </summary>
        private byte _readCommand = 0x41;

        #region IRun Properties
        // General properties
        public bool Optional => true;
		public string Name { get { return "Data Learning Register"; } }
		public bool ModifiesDevice { get{ return true; } }
		public bool Enabled { get; set; }
		public bool RunSerial { get { return false; } }

		// User Params
		[Configurable("Data Learning Register (Bit: 7-0)", ConfigurationAccess.Editable, "See Notes for more info... ", ConfigurationPresentation.Hex)]
		public byte DataLearningRegister { get; set; }

        #endregion 

        #region IRun Initialize

        /// <summary>
        /// defaultValue presets the register value and is 0x00 when the caller omits it.
        /// </summary>
        public AlgoS25FL512SDataLearningRegister(AlgoApi.IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameter, byte defaultValue = 0x00)
		{
			_api = api;
			_parms = parameter;

            DataLearningRegister = defaultValue;

            // -- Initialize IRun Parameters
            Enabled = true;
		}

		#endregion 

		#region IRun Run/Validate/Test
		/// <summary>
		/// There is no default case, so an unmatched JobOperation returns without touching the
		/// device.
		/// </summary>
		public void Run()
		{

            // The Program and Read cases both reuse these locals, each building its own command.
            SQspiCommandParameters srRegCmd;
            spiApiResponse response;

            switch (_parms.JobOperation)
			{
				case JobOperation.Program:

                    srRegCmd = new SQspiCommandParameters("Write Data Learning Register",
                                                            0x43,
                                                            1, 0, 1, 0, 0, 0,
                                                            5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

                    // Writes a single byte, then reads it back to verify.
                    response = _api.WriteCmdFifoData(srRegCmd, 0, new byte[] { DataLearningRegister }, true, true);

                    // The write failure is thrown before the read-back, so no verify read takes
                    // place after a failed write.
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.WriteFail, $" Failed to write Data Learning Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

                    VerifyDataLearningRegister();
                    break;

                case JobOperation.Verify:

                    VerifyDataLearningRegister();
                    break;

				case JobOperation.Read:

                    srRegCmd = new SQspiCommandParameters("Read Data Learning Register", _readCommand, 1, 0, 1, 0, 0, 0);
                    byte[] results;
                    // One byte is requested, and only results[0] is used below.
                    response = _api.ReadDataFifo(srRegCmd, 0, 1, 1, out results);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Data Learning Register - " + response.ResponseString);

                    // The X2 format pads the logged byte to two hex digits, for example 0x05
                    // prints as 05.
                    Logger.Info($"Read - Data Learning Register: {results[0]:X2}");
                    // The value read is stored back into the parameter, so the configuration
                    // reflects what the device holds.
                    DataLearningRegister = results[0]; // update parameter
                    break;
			}
		}

        private void VerifyDataLearningRegister()
        {
            SQspiCommandParameters srRegCmd = new SQspiCommandParameters("Read Data Learning Register", _readCommand, 1, 0, 1, 0, 0, 0);
            // This uses the same read length of one byte as the Read case, so both see the same
            // register byte.
            spiApiResponse response = _api.ReadDataFifo(srRegCmd, 0, 1, 1, out byte[] results);

            if (response.Fail)
                throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Data Learning Register - " + response.ResponseString);

            Logger.Info($"Data Learning Register value from device: {results[0]:X2} ");
            // The whole byte is compared here, unlike the masked compare used for the ASP
            // register.
            if (DataLearningRegister != results[0])
                throw new ViperException(ErrorCodes.VerifyFail, "Data Learning Register - Bit:[7-0] - Expected:0x" + $"{DataLearningRegister:X}" + " - Actual:0x" + $"{results[0]:X} ");
        }

        /// <summary>
        /// The property is a byte, so every value from 0x00 to 0xFF is accepted and nothing is
        /// added to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
		{
            return false;
		}

		/// <summary>
		/// This is virtual, so a subclass can replace the default of false.
		/// </summary>
		public virtual bool Test (Collection<DriverValidationError> errors)
		{
            return false;
        }
        #endregion // IRun Run/Validate/Test

        #region IRun Utility

        /// <summary>
        /// These interface members return null and move no data.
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
