using System;
using System.Collections.ObjectModel;
using AlgoApi;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Foundation = AlgoFoundation;
using MelmeTro.AlgoS25FL512S;
using ViperExceptions;


namespace MelmeTro.AlgoS25FLxxS
{
    /// <summary>
    /// Operation that writes one byte to the Bank Address Register with command 0x17 and reads it
    /// back with command 0x16 before and after the write.
    /// </summary>
    [Serializable]
    public class AlgoS25FLxxSWriteBar : IRun
    {
        /// <summary>
        /// Current Logger instance.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoS25FLxxSData? _dataHelper;
        private AlgoFpgaApiv04? _api;
        private AlgoS25FL512SAlgorithmSettings? _parms;
        private byte _barClearValue;

        /// <summary>
        /// Indicates if this driver operation is optional.
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// The name of this operation
        /// </summary>
        public string Name => "Clear Device Register";

        /// <summary>
        /// Indicates whether this algorithm modifies the signal characteristics of the device being programmed.
        /// </summary>
        public bool ModifiesDevice => true;


        /// <summary>
        /// Indicates if this driver operation supports run in serial mode.
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// Indicates whether this particular operation has been enabled.
        /// </summary>
        public bool Enabled { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        /// <param name="dataHelper"></param>
        public AlgoS25FLxxSWriteBar(AlgoFpgaApiv04 api, AlgoS25FL512SAlgorithmSettings parms, AlgoS25FLxxSData dataHelper, byte barClearValue = 0x80)
        {
            // All three references are stored as given; Run dereferences _api without a null
            // check, so a null api only fails once the operation runs.
            _api = api;
            _parms = parms;
            _dataHelper = dataHelper;
            Enabled = true;
            // Defaults to 0x80 when the caller passes no value; this is the byte written to the
            // register, not a mask.
            _barClearValue = barClearValue;
        }

        public void Run()
        {
            // The write and read command descriptors share the same widths and counts, with no
            // address, mode or dummy fields, so the frame carries only the opcode and the data
            // byte.
            SQspiCommandParameters write = new SQspiCommandParameters("Write Bank Address Register", 0x17, 1, 1, 1, 0, 0, 0);
            SQspiCommandParameters read = new SQspiCommandParameters("Read Bank Address Register", 0x16, 1, 1, 1, 0, 0, 0);

            // Check the Bank Address Register Value

            apiResponseDetails response = _api.ReadSpecialData(0x16, 1, 10);


            // The {0:X} format prints the value in hex without a prefix or leading zeros, so 0x80
            // shows as 80 and 0x05 shows as 5.
            Console.WriteLine(" ***" +
                              " Bank Address Register Write to value {0:X}" +
                               " ***", _barClearValue);

            // Write the Bank Address Register
            spiApiResponse data = _api.WriteRegister(write, _barClearValue, 1);

            // A failed write stops the job here, so the read that follows never runs against a
            // register that may hold a partial value.
            if (data.Fail)
                throw new ViperException(Foundation.ErrorCodes.FailStatus,
                                             String.Format("Failed to write Bank Address Register - Status: {0:X}  ",
                                                            data.ResponseValue));



            // Check the BAR Value
            response = _api.ReadSpecialData(0x16, 1, 10);
            if (response.ResponseData[0] != _barClearValue)
                throw new ViperException(Foundation.ErrorCodes.OutputVerificationFailure,
                                             String.Format("Bank Address Register - Expected:0x{0:X} - Actual:0x{1:X} ",
                                                            _barClearValue, response.ResponseData[0]));

        }

        /// <summary>
        /// Verifies that all of the OTP bits where correctly programmed.
        /// </summary>
        private void VerifyOtpBits()
        {
            // Check only the OTP bits of the Configuration Register
            apiResponseDetails data = _api.ReadSpecialData(0x35, 1, 10);
            // Only the bits under mask 0x2C (bits 5, 3 and 2) are compared, so the other
            // configuration bits may differ without failing. For example, an expected 0x2E against
            // a read of 0x2C passes, because bit 1 is outside the mask.
            if ((_parms!.Ref!.ConfigReg1 & 0x2C) != (data.ResponseData[0] & 0x2C))
            {
                // The message reports the masked values, not the full register bytes, so a pass or
                // fail can be read straight from the two numbers.
                throw new ViperException(Foundation.ErrorCodes.OutputVerificationFailure,
                                          String.Format("Configuration Register 1 - Bit:[7:0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                                                         (_parms.Ref.ConfigReg1 & 0x2C), (data.ResponseData[0] & 0x2C)));
            }

        }

        /// <summary>
        /// Indicates if this operation passed validation. Returns true if valid else prints a corresponding error
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Always returns false; callers that treat false as a validation failure will see one
            // for every instance.
            bool pass = false;
            //For future expansion
            return pass;
        }

        /// <summary>
        /// Tests the operation without programming the device.
        /// </summary>
        /// <param name="errors">A collection of errors run-time algorithm errors that can be throw</param>
        /// <returns>True if the operation passed</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Always returns false, whatever is in errors.
            bool pass = false;
            // For future expansion
            return pass;
        }

        /// <summary>
        /// Returns system counter value.
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            // Always returns null; callers have to check for null before using the array.
            return null;
        }

        /// <summary>
        /// Set system counter value.
        /// </summary>
        /// <param name="dat">Value to store in system counter</param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            // The input is ignored and null is returned.
            return null;
        }

        /// <summary>
        /// Returns value from any driver property.
        /// </summary>
        /// <param name="msg">Property name to retrieve value</param>
        /// <returns>Property value</returns>
        public string Get(string msg)
        {
            // No property is exposed, so every name returns null.
            return null;
        }

        /// <summary>
        /// Sets a driver configurable property.
        /// </summary>
        /// <param name="cmd">Property name</param>
        /// <returns>Value to set property to</returns>
        public string Put(string cmd)
        {
            // The command is ignored and null is returned.
            return null;
        }
    }
}
