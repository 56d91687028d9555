/*
 * Writes, verifies or reports the device's 32-bit AutoBoot register, choosing the action from the
 * job operation in the settings. Program sends the four user bytes with command 0x15, then reads
 * the register back through VerifyRegister. Verify only reads back and compares, and Read fetches
 * four bytes with command 0x14 and logs them. Bytes from the device are reversed after each read,
 * and the user bytes are reversed around the write, so comparisons and logs use the user's byte
 * order. Validate rejects a value that is not four bytes long, which the byte-by-byte comparison
 * depends on.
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
    public class AlgoS25FL512SAutoBootRegister : IRun, DataIO.Viper.DriverInterface.Driver.IOperation
	{
        /// <summary>
        /// The device status this operation reports in the device info; it reports nothing yet.
        /// </summary>
        public class OperationResults
        {
        }

		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private IAlgoFpgaV04 _api;
		private AlgoS25FL512SAlgorithmSettings _parms;
        /// <summary>
        /// Four zero bytes that serve as the initial register value and as the length Validate
        /// requires.
        /// </summary>
        private static readonly byte[] _default = new byte[4];

        /// <summary>
        /// The write command is used only in the Program case; the read command serves both the
        /// Read case and VerifyRegister.
        /// </summary>
        private byte _writeRegisterCommand = 0x15; 
        private byte _readRegisterCommand = 0x14; 

        // For IRun
        #region IRun

        // General properties
        public bool Optional => true;
        public string Name { get { return "AutoBoot Register Setup"; } }
		public bool ModifiesDevice { get{ return true; } }
		public bool RunSerial { get { return false; } }
		public bool Enabled { get; set; }

		// User Params
		[Configurable("AutoBoot Register (Bit: 31-0)", ConfigurationAccess.Editable, "See Notes for more info... ", ConfigurationPresentation.HexString)]
		public byte[] AutoBootReg { get; set; }

        #endregion IRun

        #region IRun Initialize

        public AlgoS25FL512SAutoBootRegister(AlgoApi.IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameter)
		{
			_api = api;
			_parms = parameter;

			// -- Initialize IRun Parameters
			Enabled = true;

            // Until it is configured, the register value is the four-byte default, so Validate
            // passes with the initial setting.
            AutoBootReg = _default;
		}
		#endregion // IRun Initialize
		#region IRun Run/Validate/Test

		public void Run()
		{
            SQspiCommandParameters srRegCmd;
            spiApiResponse response;

            // Job operations other than Program, Verify and Read match no case and do nothing.
            switch (_parms.JobOperation)
			{
				case JobOperation.Program:

                    srRegCmd = new SQspiCommandParameters("Write AutoBoot Register",
                                                            _writeRegisterCommand,
                                                            1, 0, 1, 0, 0, 0,
                                                            5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    // The device takes the bytes in the reverse of the stored order. The array is
                    // reversed in place for the write and reversed back before the result is
                    // checked, so the setting and the verify stay in user order.
                    Array.Reverse(AutoBootReg);
                    response = _api.WriteCmdFifoData(srRegCmd, 0, AutoBootReg, true, true);
                    Array.Reverse(AutoBootReg);

                    // The status is checked only after the array is back in user order, so a
                    // failed write still leaves AutoBootReg as configured.
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.WriteFail, $" Failed to write AutoBoot Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
                    VerifyRegister();
                    break;

                case JobOperation.Verify:

                    VerifyRegister();
                    break;

				case JobOperation.Read:

                    SQspiCommandParameters srReadAutoBootCmd = new SQspiCommandParameters("Read AutoBoot Register",
                                                            _readRegisterCommand,
                                                            1, 0, 1, 0, 0, 0);
                    byte[] result;
                    
                    // All four bytes of the 32-bit register are read.
                    response = _api.ReadDataFifo(srReadAutoBootCmd, 0, 1, 4, out result);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.ReadFail, "Failed to Read AutoBoot Register - " + response.ResponseString);
                    // Reversing puts the bytes in the same order as the configured AutoBootReg;
                    // e.g. device bytes 04-03-02-01 are logged as 01-02-03-04.
                    Array.Reverse(result);

                    Logger.Info($"Read - AutoBoot Register - Bit:[31-0]: {BitConverter.ToString(result)}");
                    break;
			}
		}

        private void VerifyRegister()
        {
            SQspiCommandParameters srReadVerifyCmd = new SQspiCommandParameters("Read AutoBoot Register",
                                                            _readRegisterCommand,
                                                            1, 0, 1, 0, 0, 0);
            byte[] verify;

            // This is the same four-byte read as the Read case, reversed below so it can be
            // compared index by index with AutoBootReg.
            AlgoApi.spiApiResponse response = _api.ReadDataFifo(srReadVerifyCmd, 0, 1, 4, out verify);

            if (response.Fail)
                throw new ViperException(ErrorCodes.ReadFail, "Failed to Read AutoBoot Register - " + response.ResponseString);

            Array.Reverse(verify);

            // The loop runs over the four bytes read from the device; Validate makes sure
            // AutoBootReg holds four bytes.
            for (int i = 0; i < verify.Length; i++)
            {
                // The first differing byte ends the check, and the message shows both full values
                // in user order.
                if (AutoBootReg[i] != verify[i])
                    throw new ViperException(ErrorCodes.VerifyFail, "AutoBoot Register - Bit:[31-0] - Expected:0x"+ BitConverter.ToString(AutoBootReg) + " - Actual:0x" + BitConverter.ToString(verify));
            }
            Logger.Info("AutoBoot Register value from device: " + BitConverter.ToString(verify));
        }

		public bool Validate (Collection<DriverValidationError> errors)
		{
            // Returning true aborts the job when the register value is not exactly 4 bytes long.
            if (AutoBootReg.Length != _default.Length)
            {
                errors.Add(new DriverValidationError(200, $"Invalid AutoBoot Register definition length, AutoBoot Register definition must be {_default.Length} bytes in length. " +
                                                          $"Current AutoBoot Register definition length: {AutoBootReg.Length}"));
                return true; // abort
            }
            // A four-byte value adds no error and lets the job continue.
            return false;
        }

		/// <summary>
		/// Test adds no errors and returns false.
		/// </summary>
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
