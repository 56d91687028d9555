using System;
using System.Collections.ObjectModel;
using AlgoApi;
using MelmeTro.AlgoS25FS512S;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// S25FS512S IDAlgorithm98 setup class for review and operation
    /// </summary>
    /// <remarks>
    /// This is a review of the S25FS512S datasheet IDAlgorithm98 Program setup
    /// </remarks>
    [Serializable]
    public class AlgoS25FS512SPostRegionStatusAndConfig : IRun
    {
        /// <summary>
        /// Initializes a new <see cref="AlgoS25FS512SPostRegionStatusAndConfig"/>.
        /// </summary>
        /// <param name="algoParameter">Block of Parameters/Data used by the IDAlgorithm98</param>
        /// <param name="dataHelper">Object used to access the shared instance of <see cref="AlgoS25FS512SData"/></param>
        /// <param name="defaultStatusReg">Register of Power-on-Reset Value</param>
        public AlgoS25FS512SPostRegionStatusAndConfig(AlgoS25FS512SAlgorithmSettings algoParameter, AlgoS25FS512SData dataHelper, byte defaultStatusReg = 0x00)
        {
            _parms = algoParameter;
            _dataHelper = dataHelper;
            _statusRegisterDefault = defaultStatusReg;
            Enabled = true;
        }

        #region IRun Members

        /// <summary>
        /// True if this parameter is optional, false if it is required
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Mnemonic name of this operation
        /// </summary>
        public String Name => "Device Register Setup";

        /// <summary>
        /// True if this is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// True if this modifies the device, false if it doesn't
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// True if this needs to be run serially
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// First operation called on this IRun after validation performed
        /// </summary>
        public void Run()
        {
            byte statusReg;

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    if (_parms.ProtectionMode == ProtectionType.DefaultPersistentProtection)
                    {
                        if ((_parms.Ref.NonVolatileConfReg2 & 0x40) == 0x40)
                        {
                            // Setting bit 6 of the volatile copy switches the chip to the quad
                            // interface. The read-modify-write keeps the other bits of that
                            // register as they are.
                            statusReg = _dataHelper.ReadAnyRegisterByte(0x800003, (uint)_parms.AddressLengthByte, _parms.InterfaceMode,
                                                      "Volatile Configuration Register 2");
                            _dataHelper.WriteAnyRegisterByte(0x800003, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, (byte)(statusReg | 0x40), "Volatile Configuration Register 2", false);
                            // The chip answers in QPI as soon as the write above lands, so the
                            // mode must change before the next access. A read in SPI at that point
                            // would return nothing usable.
                            _parms.InterfaceMode = S25XInterfaceMode.Qpi;
                            // This read checks that the chip answers in the new mode. Its value is
                            // discarded.
                            _dataHelper.ReadAnyRegisterByte(0x800003, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, "Volatile Configuration Register 2");
                        }

                        // The non-volatile register 2 is written before the address width changes,
                        // so it still uses the address length the job started with.
                        _dataHelper.WriteAnyRegisterByte(0x00000003, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, _parms.Ref.NonVolatileConfReg2, "Non-volatile Configuration Register 2", false);

                        Logger.Info("set to 4-Byte address mode");
                        if (_parms.InterfaceMode == S25XInterfaceMode.Spi)         //4 BA Entry using SPI
                            _dataHelper.Set4ByteAddressing();
                        else
                        {
                            // In QPI the 4-byte entry is done through the register itself. The
                            // read and the write use 3-byte addresses because the chip is still in
                            // 3-byte mode.
                            statusReg = _dataHelper.ReadAnyRegisterByte(0x800003, 0x3, _parms.InterfaceMode, "volatile Configuration Register 2 with 3 byte mode");
                            // Bit 7 set means 4-byte addressing, so every access after this write
                            // must send 4 address bytes.
                            _dataHelper.WriteAnyRegisterByte(0x800003, 0x3, _parms.InterfaceMode, (byte)(statusReg | 0x80), "Volatile Configuration Register 2", false); //3-byte entry
                            // Reading back with 4 address bytes only succeeds if the switch above
                            // took effect.
                            statusReg = _dataHelper.ReadAnyRegisterByte(0x800003, 0x4, _parms.InterfaceMode, "volatile Configuration Register 2 with 4 byte mode"); //verify 4 byte since it is using 3 byte entry
                        }

                        // From here on, every register access uses 4 address bytes. Both branches
                        // above leave the chip in 4-byte mode.
                        _parms.AddressLengthByte = S25XAddressLengthByte.ADDRBYTE4;
                        _dataHelper.WriteAnyRegisterByte(0x800003, (uint)_parms.AddressLengthByte, _parms.InterfaceMode,
                                               _parms.OptimalVolatileRegisterSetup[2], "Volatile Configuration Register 2", false);

                        // The interface mode follows bit 6 of the value just written: set gives 1,
                        // clear gives 0. This keeps the host in step with the chip before the next
                        // access.
                        _parms.InterfaceMode = (S25XInterfaceMode)(((_parms.OptimalVolatileRegisterSetup[2] & 0x40) == 0x40) ? 1 : 0);
                        _dataHelper.ReadAnyRegisterByte(0x800003, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, "....t2 Volatile Configuration Register 2");     //It's up to us to change the interface mode at the appropriate time...
                        
                        // Configuration register 1 is written only when register 2 selects the
                        // quad interface. VerifyRegister checks it under the same condition.
                        if ((_parms.Ref.NonVolatileConfReg2 & 0x40) == 0x40)
                        {
                            _dataHelper.WriteAnyRegisterByte(0x00000002, (uint)_parms.AddressLengthByte, _parms.InterfaceMode,
                                                   _parms.Ref.NonVolatileConfReg1, "Non-volatile Configuration Register 1", true);
                            _dataHelper.WriteAnyRegisterByte(0x800002, (uint)_parms.AddressLengthByte, _parms.InterfaceMode,
                                                   _parms.OptimalVolatileRegisterSetup[1], "Volatile Configuration Register 1", true);
                        }

                        _dataHelper.WriteAnyRegisterByte(0x00000005, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, _parms.Ref.NonVolatileConfReg4, "Non-volatile Configuration Register 4", true);
                        _dataHelper.WriteAnyRegisterByte(0x800005, (uint)_parms.AddressLengthByte, _parms.InterfaceMode,
                                               _parms.OptimalVolatileRegisterSetup[4], "Volatile Configuration Register 4", true);
                    }
                    // Status register 1 is written for every Program job, not only for default
                    // persistent protection. The volatile copy is written right after it.
                    _dataHelper.WriteAnyRegisterByte(0x00000000, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, _parms.Ref.StatusReg, "Non-volatile Status Register 1", true);
                    _dataHelper.WriteAnyRegisterByte(0x800000, (uint)_parms.AddressLengthByte, _parms.InterfaceMode,
                                           _parms.OptimalVolatileRegisterSetup[0], "Volatile Status Register 1", true);

                    // The verify and read use whatever address length and interface mode the steps
                    // above left behind. Reordering these steps changes how the chip is addressed.
                    VerifyRegister((uint)_parms.AddressLengthByte, _parms.InterfaceMode);
                    ReadRegisters((uint)_parms.AddressLengthByte, _parms.InterfaceMode);
                    break;
                case JobOperation.Verify:
                    VerifyRegister((uint)_parms.AddressLengthByte, _parms.InterfaceMode);
                    ReadRegisters((uint)_parms.AddressLengthByte, _parms.InterfaceMode);
                    break;
                case JobOperation.Read:
                    ReadRegisters((uint)_parms.AddressLengthByte, _parms.InterfaceMode);
                    break;
            }
        }

        /// <summary>
        /// Compares the non-volatile registers against the reference values and throws VerifyFailed
        /// at the first mismatch. Register 3 is never compared, and register 1 only when bit 6 of
        /// register 2 is set.
        /// </summary>
        void VerifyRegister(uint addrByteCnt, S25XInterfaceMode QpiMode)
        {
            byte statusReg;
            //Non-volatile Status Register 1
            statusReg = _dataHelper.ReadAnyRegisterByte(0x000000, addrByteCnt, QpiMode, "Non-volatile Status Register 1", false);
            if (_parms.Ref.StatusReg != statusReg)
            {
                throw new ViperException(ErrorCodes.VerifyFailed,
                  String.Format("Non-volatile Status Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.StatusReg, statusReg));
            }

            //Configuration Register 2  
            statusReg = _dataHelper.ReadAnyRegisterByte(0x000003, addrByteCnt, QpiMode, "Non-volatile Configuration Register 2", false);
            if (_parms.Ref.NonVolatileConfReg2 != statusReg)
            {
                throw new ViperException(ErrorCodes.VerifyFailed,
                  String.Format("Non-volatile Configuration Register 2 - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.NonVolatileConfReg2, statusReg));
            }

            //Configuration Register 4
            statusReg = _dataHelper.ReadAnyRegisterByte(0x000005, addrByteCnt, QpiMode, "Non-volatile Configuration Register 4", false);
            if (_parms.Ref.NonVolatileConfReg4 != statusReg)
            {
                throw new ViperException(ErrorCodes.VerifyFailed,
                  String.Format("Non-volatile Configuration Register 4 - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.NonVolatileConfReg4, statusReg));
            }

            //Configuration Register 1
            if ((_parms.Ref.NonVolatileConfReg2 & 0x40) == 0x40)
            {
                statusReg = _dataHelper.ReadAnyRegisterByte(0x000002, addrByteCnt, QpiMode, "Non-volatile Configuration Register 1", false);
                if (_parms.Ref.NonVolatileConfReg1 != statusReg)
                {
                    throw new ViperException(ErrorCodes.VerifyFailed,
                      String.Format("Non-volatile Configuration Register 1 - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.NonVolatileConfReg1, statusReg));
                }
            }
        }

        /// <summary>
        /// Reads the non-volatile status and configuration registers back into the reference settings
        /// </summary>
        /// <param name="addrByteCnt">Number of address bytes</param>
        /// <param name="QpiMode">Interface mode used for the reads</param>
        public void ReadRegisters(uint addrByteCnt, S25XInterfaceMode QpiMode)
        {
            // These reads overwrite the reference values. After a Program or Verify job, the
            // reference therefore holds what the chip actually contains.
            _parms.Ref.StatusReg = _dataHelper.ReadAnyRegisterByte(0x000000, addrByteCnt, QpiMode, "Non-volatile Status Register 1");
            _parms.Ref.NonVolatileConfReg1 = _dataHelper.ReadAnyRegisterByte(0x000002, addrByteCnt, QpiMode, "Non-volatile Configuration Register 1");
            _parms.Ref.NonVolatileConfReg2 = _dataHelper.ReadAnyRegisterByte(0x000003, addrByteCnt, QpiMode, "Non-volatile Configuration Register 2");
            _parms.Ref.NonVolatileConfReg3 = _dataHelper.ReadAnyRegisterByte(0x000004, addrByteCnt, QpiMode, "Non-volatile Configuration Register 3");
            _parms.Ref.NonVolatileConfReg4 = _dataHelper.ReadAnyRegisterByte(0x000005, addrByteCnt, QpiMode, "Non-volatile Configuration Register 4");
        }


        /// <summary>
        /// Validates the functionality of the job and return the results in the errors collection
        /// </summary>
        /// <param name="errors">Collection of <see cref="DriverValidationError"/> that will be used to communicate back errors</param>
        /// <returns>True if there are any errors (Errors Collection will have at least one value); False otherwise</returns>
        /// <see cref="DriverValidationError"/>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool retVal = false;
            // A value with any bit outside the usable mask fails. For example, value 0x84 with
            // mask 0x04 ORs to 0x84, which differs from 0x04, so the value is rejected.
            if ((_parms.Ref.StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200, String.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parms.Ref.StatusReg, _parms.StatusRegisterMask)));
                retVal = true;
            }
            // Every bit set in the power-on default must also be set in the requested value. For
            // example, with a default of 0x02, a value of 0x01 fails because 0x01 & 0x02 is 0.
            if ((_parms.Ref.StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
            {
                errors.Add(new DriverValidationError(200, String.Format("Invalid value in Status Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ", _parms.Ref.StatusReg, _statusRegisterDefault)));
                retVal = true;
            }
            if ((_parms.Ref.NonVolatileConfReg2 | _parms.ConfigurationRegisterMask2) != _parms.ConfigurationRegisterMask2)
            {
                errors.Add(new DriverValidationError(201, String.Format("Invalid value in Non Volatile Configuration Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parms.Ref.NonVolatileConfReg2, _parms.ConfigurationRegisterMask2)));
                retVal = true;
            }
            if ((_parms.Ref.NonVolatileConfReg4 | _parms.ConfigurationRegisterMask4) != _parms.ConfigurationRegisterMask4)
            {
                errors.Add(new DriverValidationError(201, String.Format("Invalid value in Non Volatile Configuration Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parms.Ref.NonVolatileConfReg4, _parms.ConfigurationRegisterMask4)));
                retVal = true;
            }
            
            return retVal;
        }

        /// <summary>
        /// This function is not implemented
        /// </summary>
        /// <param name="errors">Collection of <see cref="DriverValidationError"/> that will be used to communicate back errors</param>
        /// <returns>False always</returns>
        /// <see cref="DriverValidationError"/>
        public virtual bool Test(Collection<DriverValidationError> errors)//This function is not implemented
        {
            return false;
        }

        /// <summary>
        /// This function is not implemented
        /// </summary>
        /// <param name="dat">Expected output; Viper does not know how to compare anything other than a byte array right now. Must be null</param>
        /// <returns>An algorithm specific value; Viper does not know how to interpret the returned value. Returns null always since it is not implemented.</returns>
        public byte[] GetData(byte[] dat)//This function is not implemented
        {
            return null;
        }

        /// <summary>
        /// This function is not implemented
        /// </summary>
        /// <param name="dat">Input data must be null</param>
        /// <returns>An algorithm specific value; Viper does not know how to interpret the returned value. Returns null always since it is not implemented.</returns>
        public byte[] PutData(byte[] dat)//This function is not implemented
        {
            return null;
        }

        /// <summary>
        /// This function is not implemented
        /// </summary>
        /// <param name="msg">Input must be null</param>
        /// <returns>An algorithm specific value; Viper does not know how to interpret the returned value. Returns null always.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// This function is not implemented
        /// </summary>
        /// <param name="cmd">Input must be null</param>
        /// <returns>An algorithm specific value; Viper does not know how to interpret the returned value. Returns null always.</returns>
        public string Put(string cmd)
        {
            return null;
        }
        #endregion

        #region fields/properties

        private byte _statusRegisterDefault;
        private AlgoS25FS512SData _dataHelper;
        
        private AlgoS25FS512SAlgorithmSettings _parms;
        /// <summary>
        /// Logger object to log data to the log
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion fields/properties

    }
}
