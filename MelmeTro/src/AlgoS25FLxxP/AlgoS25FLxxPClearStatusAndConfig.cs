using System;
using System.Collections.ObjectModel;

using AlgoApi;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using MelmeTro.AlgoS25FL128P;

using ViperExceptions;

using Foundation = AlgoFoundation;

namespace MelmeTro.AlgoS25FLxxP
{
    /// <summary>
    /// Pre-region step that writes the status and configuration registers together, then checks
    /// both registers by reading them back.
    /// </summary>
    [Serializable]
    public class AlgoS25FLxxPClearStatusAndConfig : IRun
    {
        /// <summary>
        /// Current Logger instance.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fields start as null; Run uses the null-forgiving operator and relies on the constructor
        /// having set both.
        /// </summary>
        private IAlgoApi? _api = null;
        private AlgoS25FLxxPAlgorithmSettings? _parms = null;
        private byte _statusRegClearValue;
        private byte _configRegClearValue;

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
        /// <param name="statusRegClearValue"></param>
        /// <param name="configRegClearValue"></param>
        public AlgoS25FLxxPClearStatusAndConfig(IAlgoApi api, AlgoS25FLxxPAlgorithmSettings parms, byte statusRegClearValue = 0x00, byte configRegClearValue = 0x00)
        {
            // The clear values are kept as passed; AlgoS25FLxxP uses 0x00 for status and 0x02 for
            // configuration.
            _api = api;
            _parms = parms;
            Enabled = true;
            _statusRegClearValue = statusRegClearValue;
            // Enabled starts true, so the step is queued unless something turns it off.
            _configRegClearValue = configRegClearValue;
        }

        /// <summary>
        /// Run the Clear Status and Config Operation
        /// </summary>
        public void Run()
        {
            // Read Configuration Register
            // OTP bit values should be retained in this operation.
            apiResponseDetails response = _api!.ReadSpecialData(0x35, 1, 10, 0);
            // The initial configuration value is logged before any write, so a later failure can
            // be compared against what the device held.
            Logger.Info(_api.CreateStringFromBuffer("Configuration Register initial value from device: ",
                                                    response.ResponseData));

            // Reset only the non-volatile bits in the Configuration Register to default state
            byte configRegValue = (byte)(response.ResponseData[0] & 0x2C | ((_parms!.Ref!.ConfigurationReg & 0x2C)));
            // 'Write Config' only command
            SQspiCommandParameters spiWriteConfig = new SQspiCommandParameters("Write Status Register", 0x01,
                                                                    1, 1, 1, 1, 0, 0, 5, 6, 0xFE, 0, 0x9F);
            // Write Status and Configuration Registers with the default values
            spiApiResponse data = _api.WriteRegister(spiWriteConfig,
                                                    ((uint)_configRegClearValue | configRegValue) + ((uint)_statusRegClearValue << 8),
                                                    2); // This will clear whatever was in the status register and config register 1 
            // A failed write throws before any readback, so the checks below only ever see a
            // completed write.
            if (data.Fail)
                throw new ViperException(Foundation.ErrorCodes.FailStatus,
                                            String.Format(" Failed to write Status Register - Status: {0:X}  ",
                                                            data.ResponseValue));

            // Read Status Register
            // The status register should be initialized to the clear value
            // ER-17 - Write Enable could be set from executing operations
            response = _api.ReadSpecialData(0x05, 1, 10, 0);
            // The status check requires an exact match on all 8 bits, so a set write-enable latch
            // or busy bit also fails it.
            Logger.Info(_api.CreateStringFromBuffer("Status Register value from device: ", response.ResponseData));
            // Every status bit must equal the clear value; no mask is applied.
            if (_statusRegClearValue != (response.ResponseData[0]))
            {
                throw new ViperException(Foundation.ErrorCodes.FailStatus,
                                            String.Format("Status Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                                                            _statusRegClearValue, (response.ResponseData[0])));
            }

            // Read Configuration Register
            response = _api.ReadSpecialData(0x35, 1, 10, 0);
            // The readback is taken after the status check, so a status failure skips the
            // configuration checks entirely.
            Logger.Info(_api.CreateStringFromBuffer("Configuration Register value from device: ", response.ResponseData));
            // ER-17
            byte mask = 0xD3;
            // Mask 0xD3 covers bits 7, 6, 4, 1 and 0, which are the bits the clear value controls.
            // For example, a clear value of 0x02 expects 0x02 after masking.
            if ((_configRegClearValue & mask) != ((response.ResponseData[0] & mask)))
            {
                throw new ViperException(Foundation.ErrorCodes.FailStatus, String.Format("Failed to clear Configuration Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                                                        (_configRegClearValue & mask), ((response.ResponseData[0]) & mask)));
            }
            // The inverted mask is 0x2C (bits 5, 3 and 2). These bits are checked against the
            // user's ConfigurationReg, not against the clear value.
            mask = (byte)~mask;
            // Check the OTP bits for correct register programming
            if ((_parms!.Ref!.ConfigurationReg & mask) != ((response.ResponseData[0]) & mask))
            {
                // Bits under 0x2C that differ from ConfigurationReg fail the job here.
                throw new ViperException(Foundation.ErrorCodes.FailStatus, String.Format("Failed to program OTP bits in Configuration Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                                                        (_parms.Ref.ConfigurationReg & mask), ((response.ResponseData[0]) & mask)));
            }

            // Based on the Configuration 1 Register 
            //   if bit2 (TBPRAM) == 0: BottomSectorParameterSectorsConfiguration
            //   if bit2 (TBPRAM) == 1: TopHybridConfiguration

            if ((response.ResponseData[0] & 0x04) == 0x04)
            {
                // This changes the shared settings object, so the sector layout used by later
                // operations follows the device's bit 2. A cleared bit 2 leaves the current setup
                // as it is.
                _parms.SectorSetup = S25XSectorStructureType.TopHybridConfiguration;

            }

        }


        /// <summary>
        /// Indicates if this operation passed validation. Returns true if valid else prints a corresponding error
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Always returns false.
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
            // Always returns false.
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
            // Always returns null.
            return null;
        }

        /// <summary>
        /// Set system counter value.
        /// </summary>
        /// <param name="dat">Value to store in system counter</param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            // Always returns null; the input is not stored.
            return null;
        }

        /// <summary>
        /// Returns value from any driver property.
        /// </summary>
        /// <param name="msg">Property name to retrieve value</param>
        /// <returns>Property value</returns>
        public string Get(string msg)
        {
            // Always returns null.
            return null;
        }

        /// <summary>
        /// Sets a driver configurable property.
        /// </summary>
        /// <param name="cmd">Property name</param>
        /// <returns>Value to set property to</returns>
        public string Put(string cmd)
        {
            // Always returns null.
            return null;
        }
    }
}
