/*
 * Writes clear values to a flash device's status register and three configuration registers with
 * one volatile register-write command over the FPGA SPI API, then reads each register back and
 * compares it with the value written. Run works in a fixed order: write, then read and check
 * status, configuration 1, configuration 2 and configuration 3. Any transport failure or masked
 * mismatch throws a ViperException, which ends the run at that point. The masks come from the
 * algorithm settings, plus an extra mask for configuration register 1 given to the constructor.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;
using DataIO.Viper.DriverInterface;
using DataIO.Logger;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable()]
    public class AlgoS25FL064LVolatileSettings : Driver.IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;
        private byte _statusRegClearValue;
        /// <summary>
        /// One clear value per configuration register. They are sent in this order after the status
        /// byte.
        /// </summary>
        private byte _configRegClearValue1, _configRegClearValue2, _configRegClearValue3;
        /// <summary>
        /// ANDed into the configuration register 1 check only. A zero bit here leaves that bit out
        /// of the comparison.
        /// </summary>
        private byte _maskOtpBitsConfigReg;
        
        //********************************************************************
        // Driver.IOperation implementation.
        //********************************************************************
        public bool Optional => true;
        public string Name => "Clear Device Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        /// <summary>
        /// With the defaults, every register is cleared to 0x00. An OTP mask of 0xFF leaves no bit
        /// of configuration register 1 out of its check.
        /// </summary>
        public AlgoS25FL064LVolatileSettings(IAlgoFpgaV04 api, AlgoS25FL064LAlgorithmSettings parms, 
            byte statusRegClearValue = 0x00, byte configRegClearValue1 = 0x00, 
            byte configRegClearValue2 = 0x00, byte configRegClearValue3 = 0x00,
            byte maskOtpBitsConfigReg = 0xFF)
        {
            _api = api;
            _parms = parms;
            // Enabled starts true for each new instance and can be changed later through its
            // setter.
            Enabled = true;
            _statusRegClearValue = statusRegClearValue;
            _configRegClearValue1 = configRegClearValue1;
            _configRegClearValue2 = configRegClearValue2;
            _configRegClearValue3 = configRegClearValue3;
            _maskOtpBitsConfigReg = maskOtpBitsConfigReg;
        }
        
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        //********************************************************************
        // Driver.IRun implementation.
        //********************************************************************
        public bool Enabled { get; set; }

        public void Run()
        {
            // Clear Read Only Register (Status Register and Config Register) 
            spiApiResponse tgtResponse;

            // Always use one byte data per register
            SQspiCommandParameters cmdParams = new SQspiCommandParameters("Write Registers (Volatile)", 
                0x01, 1, 1, 1, 0, 0, 0, 5, 80, 0xFFFFFFFE, 0, uint.MaxValue);

            // The four-byte payload goes out in a single command under opcode 0x01: status, then
            // configuration 1, 2 and 3. Reordering the array would put each value into a different
            // register.
            tgtResponse = _api.WriteCmdFifoData(cmdParams, 
                                                0,
                                                new byte[] { _statusRegClearValue, _configRegClearValue1, 
                                                             _configRegClearValue2, _configRegClearValue3 }, 
                                                true,
                                                true);
            // A failed write throws before any readback, so no verification is done against a
            // write that did not complete.
            if(tgtResponse.Fail)
            {
                throw new ViperException(ErrorCodes.SystemNotReadyException, 
                    $" Failed to write Status and Configuration Register - Status: {tgtResponse.ResponseValue:X}  ");
            }

            // Verify Status Register
            cmdParams = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);

            // Reads one byte with opcode 0x05. statusRegValue[0] is that byte.
            tgtResponse = _api.ReadDataFifo(cmdParams, 0, 1, 1, out byte[] statusRegValue);
            if (tgtResponse.Fail)
                throw new ViperException(ErrorCodes.ReadFail, $" Failed to read Status Register - Status: {tgtResponse.ResponseValue:X}  ");

            // Both sides are masked with the settings mask, so unmasked bits may differ freely.
            // For example, with mask 0xFC and clear value 0x00, a read of 0x03 passes because both
            // sides give 0x00, while a read of 0x04 fails with Expected 0x0 and Actual 0x4.
            if ((_statusRegClearValue & _parms.StatusRegisterMask) != (statusRegValue[0] & _parms.StatusRegisterMask))
            {
                throw new ViperException(ErrorCodes.ActualMismatchException, 
                    $"Failed to Clear Status Register - Bit:[7-0] - Expected:0x{(_statusRegClearValue & _parms.StatusRegisterMask):X} - Actual:0x{(statusRegValue[0] & _parms.StatusRegisterMask):X} ");
            }
            
            // Verify Configuration Register 1
            cmdParams = new SQspiCommandParameters("Read Configuration Register 1", 0x35, 1, 0, 1, 0, 0, 0);

            // Opcode 0x35 reads configuration register 1. Its check ANDs both the constructor OTP
            // mask and ConfigurationRegMask[0].
            tgtResponse = _api.ReadDataFifo(cmdParams, 0, 1, 1, out byte[] configRegValue1);
            if (tgtResponse.Fail)
                throw new ViperException(ErrorCodes.ReadFail, $" Failed to read Configuration Register 1 - Status: {tgtResponse.ResponseValue:X}  ");

            // Verify bit[7:0] of Configuration Register 1
            if ((_configRegClearValue1 & _maskOtpBitsConfigReg & _parms.ConfigurationRegMask[0]) != 
                (configRegValue1[0] & _maskOtpBitsConfigReg & _parms.ConfigurationRegMask[0]))
            {
                // For example, with OTP mask 0xFB, settings mask 0xFF, clear value 0x00 and a read
                // of 0x04, both sides reduce to 0x00 and the check passes.
                throw new ViperException(ErrorCodes.ActualMismatchException, 
                    $"Failed to Clear Configuration Register 1 - Bit:[7:0] - Expected:0x{(_configRegClearValue1 & _maskOtpBitsConfigReg & _parms.ConfigurationRegMask[0]):X} - Actual:0x{(configRegValue1[0] & _maskOtpBitsConfigReg & _parms.ConfigurationRegMask[0]):X} ");
            }
            
            // verify Configuration Register 2
            cmdParams = new SQspiCommandParameters("Read Configuration Register 2", 0x15, 1, 0, 1, 0, 0, 0);

            // Opcode 0x15 reads configuration register 2. Its comparison also ANDs 0xFD, which
            // drops bit 1.
            tgtResponse = _api.ReadDataFifo(cmdParams, 0, 1, 1, out byte[] configRegValue2);
            if (tgtResponse.Fail)
                throw new ViperException(ErrorCodes.ReadFail, $" Failed to read Configuration Register 2 - Status: {tgtResponse.ResponseValue:X}  ");

            // Ignore bit[1] of Configuration Register 2
            if ((_configRegClearValue2 & _parms.ConfigurationRegMask[1] & 0xFD) !=
                (configRegValue2[0] & _parms.ConfigurationRegMask[1] & 0xFD))
            {
                // The message values are masked only by ConfigurationRegMask[1], not by 0xFD, so
                // they can still show bit 1 as read.
                throw new ViperException(ErrorCodes.ActualMismatchException, 
                    $"Failed to Clear Configuration Register 2 - Bit:[7:0] - Expected:0x{(_configRegClearValue2 & _parms.ConfigurationRegMask[1]):X} - Actual:0x{(configRegValue2[0] & _parms.ConfigurationRegMask[1]):X} ");
            }
            
            // verify Configuration Register 3
            cmdParams = new SQspiCommandParameters("Read Configuration Register 3", 0x33, 1, 0, 1, 0, 0, 0);

            tgtResponse = _api.ReadDataFifo(cmdParams, 0, 1, 1, out byte[] configRegValue3);
            if (tgtResponse.Fail)
                throw new ViperException(ErrorCodes.ReadFail, $" Failed to read Configuration Register 3 - Status: {tgtResponse.ResponseValue:X}  ");

            // Configuration register 3 (opcode 0x33) is checked with ConfigurationRegMask[2]
            // alone.
            if ((_configRegClearValue3 & _parms.ConfigurationRegMask[2]) !=
                (configRegValue3[0] & _parms.ConfigurationRegMask[2]))
            {
                throw new ViperException(ErrorCodes.ActualMismatchException, 
                    $"Failed to Clear Configuration Register 3 - Bit:[7:0] - Expected:0x{(_configRegClearValue3 & _parms.ConfigurationRegMask[2]):X} - Actual:0x{(configRegValue3[0] & _parms.ConfigurationRegMask[2]):X} ");
            }
        }

        /// <summary>
        /// Returns false and adds nothing to errors.
        /// </summary>
        public bool Validate(Collection<Driver.DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Virtual, so a subclass can replace this check. The base version returns false and adds
        /// nothing to errors.
        /// </summary>
        public virtual bool Test(Collection<Driver.DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Returns null, whatever is passed in.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Returns null, whatever is passed in.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Returns null, whatever is passed in.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Returns null, whatever is passed in.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }
    }
}
