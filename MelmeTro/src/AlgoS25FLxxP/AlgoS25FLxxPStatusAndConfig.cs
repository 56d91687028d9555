/*
 * Programs, verifies or reads the status and configuration registers, choosing its path by the
 * JobOperation in the shared settings. The register values live on the algorithm through
 * _parms.Ref. Read stores the device's values there, while Program and Verify treat them as the
 * expected values. Validate checks those same values against the usable-bit masks and the
 * already-programmed defaults given to the constructor. The remaining interface members return
 * false or null.
 */
using System;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace MelmeTro.AlgoS25FLxxP
{
    [Serializable]
    public class AlgoS25FLxxPStatusAndConfig : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoApi _api;
        private AlgoS25FLxxPAlgorithmSettings _parms;
        /// <summary>
        /// These hold bits the device already has set. Validate rejects any configured value that
        /// would clear one of them.
        /// </summary>
        private byte _statusRegisterDefault;
        private byte _configRegisterDefault;

        public bool Optional => true; // Optional makes this section appear in the UI when clicked on Edit - else it gets lost!
        public string Name => "Device Register Setup";
        public bool ModifiesDevice => true; // When true, halts any reads/Validate from UI while the driver operation executes.
        public bool RunSerial => false; // Just because you're an optional to the region, it doesn't mean that you can run in serial
        /// <summary>
        /// Set to true by the constructor.
        /// </summary>
        public bool Enabled { get; set; }

        public AlgoS25FLxxPStatusAndConfig(IAlgoApi api, AlgoS25FLxxPAlgorithmSettings algoParameter, byte defaultStatusReg = 0x00, byte defaultConfigReg = 0x00)
        {
            _api = api;
            _parms = algoParameter;
            Enabled = true;
            _statusRegisterDefault = defaultStatusReg;
            _configRegisterDefault = defaultConfigReg;
        }

        public void Run()
        {
            switch (_parms.JobOperation)
            {
                // Write Registers
                case JobOperation.Program:
                    // Writes both registers in one command, using opcode 0x01 with a 2-byte
                    // payload (the length passed at the call below).
                    SQspiCommandParameters registerCommand = new SQspiCommandParameters(
                        "Write Registers", 0x01, 1, 1, 1, 2, 0, 0
                        , 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF // poll mask 
                    );

                    // Configuration Register, Status Register
                    var regs = (UInt32)(_parms.Ref.ConfigurationReg + (_parms.Ref.StatusReg << 8));
                    // Configuration goes in the low byte and status in the high byte. For example,
                    // StatusReg 0x1C and ConfigurationReg 0x02 give regs 0x1C02.
                    var readResult = _api.WriteRegister(registerCommand, regs, 2);
                    if (readResult.Fail)
                    {
                        throw new ViperException(ErrorCodes.OperationCommandFailed, string.Format(" Failed to write Status Register - Status:0x{0:X8} - {1}  ", readResult.ResponseValue, readResult.ResponseString));
                    }

                    // After the write, both registers are read back, so a value the device did not
                    // accept fails the job.
                    VerifyRegister();

                    break;

                case JobOperation.Verify:
                    VerifyRegister();
                    break;

                // Overwrites the algorithm's register properties with the values read from the
                // device.
                case JobOperation.Read:
                    // Status Register - Read
                    var response = _api.ReadSpecialData(serialBuffer: 0x05, bufferLength: 1, waitTime: 10, rdId: 0);
                    Logger.Info(_api.CreateStringFromBuffer("Read - Status Register: ", response.ResponseData));
                    // Assumes the response holds at least one byte.
                    _parms.Ref.StatusReg = response.ResponseData[0];

                    // Configuration Register 1
                    response = _api.ReadSpecialData(serialBuffer: 0x35, bufferLength: 1, waitTime: 10, rdId: 0);
                    Logger.Info(_api.CreateStringFromBuffer("Read - Configuration Register: ", response.ResponseData));
                    _parms.Ref.ConfigurationReg = response.ResponseData[0];

                    break;
            }
        }

        /// <summary>
        /// Status is checked before configuration, and the first mismatch throws, so the
        /// configuration register is never checked if status already differs. All eight bits must
        /// match exactly.
        /// </summary>
        private void VerifyRegister()
        {
            // Status Register - Verify
            var response = _api.ReadSpecialData(serialBuffer: 0x05, bufferLength: 1, waitTime: 10, rdId: 0);
            Logger.Info(_api.CreateStringFromBuffer("Status Register values from device: ", response.ResponseData));
            if (_parms.Ref.StatusReg != response.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.AlgoVerifyFailed, string.Format("Status Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.StatusReg, response.ResponseData[0]));
            }

            // Configuration Register 1 - Verify
            response = _api.ReadSpecialData(serialBuffer: 0x35, bufferLength: 1, waitTime: 10, rdId: 0);
            Logger.Info(_api.CreateStringFromBuffer("Configuration Register values from device: ", response.ResponseData));
            if (_parms.Ref.ConfigurationReg != response.ResponseData[0])
            {
                throw new ViperException(ErrorCodes.AlgoVerifyFailed, string.Format("Configuration Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.ConfigurationReg, response.ResponseData[0]));
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool error = false;

            // Setting the mask bits on the value leaves it unchanged only when the value has no
            // bits outside the mask. For example, mask 0x9C with value 0x02 gives 0x9E, which is
            // not 0x9C, so the error is raised.
            if ((_parms.Ref.StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parms.Ref.StatusReg, _parms.StatusRegisterMask)));
                error = true;
            }

            // Masking the value with the defaults must give the defaults back, so no already-set
            // bit may be cleared. For example, default 0x02 with value 0x00 gives 0x00, which is
            // not 0x02, so the error is raised.
            if ((_parms.Ref.StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", _parms.Ref.StatusReg, _statusRegisterDefault)));
                error = true;
            }

            // Same outside-mask test as for status, using the configuration mask.
            if ((_parms.Ref.ConfigurationReg | _parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
            {
                errors.Add(new DriverValidationError(201, string.Format("Invalid value in Configuration Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parms.Ref.ConfigurationReg, _parms.ConfigurationRegisterMask)));
                error = true;
            }

            if ((_parms.Ref.ConfigurationReg & _configRegisterDefault) != _configRegisterDefault)
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Configuration Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", _parms.Ref.ConfigurationReg, _configRegisterDefault)));
                error = true;
            }

            // Returns true if any check failed. All four checks always run, so every problem is
            // added to errors in one pass.
            return error;
        }

        // Satisfies the interface
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Always reports no test failure.
            return false;
        }

        /// <summary>
        /// Like the other data and message members below, this returns null.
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
