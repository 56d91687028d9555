using System;
using System.Collections.ObjectModel;

using AlgoApi;

using AlgoFoundation;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using ViperExceptions;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Pre-region step that writes the chip's configuration registers from the image values held in
    /// the settings, then reads the non-volatile ones back to check them. It also derives the
    /// sector layout and size that later steps use.
    /// </summary>
    [Serializable]
    public class AlgoS25FS512SPreRegionStatusAndConfig : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        //The data helper can help with register access and RawSpi operations
        private readonly AlgoS25FS512SData _dataHelper;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;

        /// <summary>
        /// Indicates to .NET LUMENX if the operation is optional.  In general, this property should be set to true.  
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// The name of the algorithm. This name is displayed to the user in the Task Selection view,
        /// and shows up as the "Operation" in the ProgrammerLog.
        /// </summary>
        public string Name => "Device Register Setup";

        /// <summary>
        /// Indicates to the framework if this algorithm modifies the part, and thus should be considered for update
        /// on the part prior to release.
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Indicates to LumenX that this algorithm can (and must) run serially.  In general the value of this
        /// property should be false.
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// The enabled property is returned directly to LumenX and indicates if the algorithm should be enabled by default.
        /// In general this property should be set to True.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Public constructor for the AlgoS25FS512SPreRegionStatusAndConfig class.
        /// </summary>
        /// <param name="algoParameter">Reference to the AlgoS25FS512SAlgorithmSettings class that contains the algorithm adjustible settings.</param>
        /// <param name="dataHelper">Reference to the AlgoS25FS512SData helper class.</param>
        public AlgoS25FS512SPreRegionStatusAndConfig(AlgoS25FS512SAlgorithmSettings algoParameter, AlgoS25FS512SData dataHelper)
        {
            _parms = algoParameter;
            _dataHelper = dataHelper;
            Enabled = true;
        }

        /// <summary>
        /// This method is called by .NET LUMENX and contains the operations that this algorithm is to perform.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // 只在默认保护模式下写寄存器
                    if (_parms.ProtectionMode == ProtectionType.DefaultPersistentProtection)
                    {
                        // The non-volatile register is written before its volatile copy. The
                        // volatile value keeps the bits of the image value under mask 0x2C and ORs
                        // them onto the chosen setup byte. For example, with setup 0x00 and an
                        // image value of 0x0E, the write is 0x0C.
                        _dataHelper.WriteAnyRegisterByte(0x02, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, _parms.Ref.NonVolatileConfReg1, "Non-volatile Configuration Register 1");
                        _dataHelper.WriteAnyRegisterByte(0x800002, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, (byte)(_parms.OptimalVolatileRegisterSetup[1] | (_parms.Ref.NonVolatileConfReg1 & 0x2C)), "Volatile Configuration Register 1");
                        // Volatile status register 1 is written only when bit 3 of the image value
                        // for configuration register 1 is set.
                        if ((_parms.Ref.NonVolatileConfReg1 & 0x8) == 0x8)
                        {
                            _dataHelper.WriteAnyRegisterByte(0x800000, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, _parms.OptimalVolatileRegisterSetup[0], "Volatile Status Register 1");
                        }
                        _dataHelper.WriteAnyRegisterByte(0x04, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, _parms.Ref.NonVolatileConfReg3, "Non-volatile Configuration Register 3");
                        // Same merge as for register 1, using mask 0x0A. For example, with setup
                        // 0x00 and an image value of 0x0F, the write is 0x0A.
                        _dataHelper.WriteAnyRegisterByte(0x800004, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, (byte)(_parms.OptimalVolatileRegisterSetup[3] | (_parms.Ref.NonVolatileConfReg3 & 0x0A)), "Volatile Configuration Register 3");
                    }
                    else
                    {
                        // 只修改QUAD_NV来确认是否进入QUAD模式
                        byte readData = _dataHelper.ReadAnyRegisterByte(0x02, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, "Non-volatile Configuration Register 1");
                        // Only bit 1 (mask 0x02) comes from the image value. All other bits keep
                        // what the chip already holds. For example, a read of 0xF0 with an image
                        // value of 0x02 writes 0xF2.
                        _dataHelper.WriteAnyRegisterByte(0x02, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, (byte)((_parms.Ref.NonVolatileConfReg1 & 2) | (readData & 0xFD)), "Non-volatile Configuration Register 1");

                    }


                    //私有函数：设置Sector setup
                    SetSectorSetup();

                    // 验证寄存器
                    VerifyRegister((uint)_parms.AddressLengthByte, _parms.InterfaceMode);
                    break;

                case JobOperation.Verify:
                    SetSectorSetup();

                    VerifyRegister((uint)_parms.AddressLengthByte, _parms.InterfaceMode);

                    break;

                case JobOperation.Read:
                    // This path reads the chip's current non-volatile values into the reference
                    // copy instead of writing the image. The sector layout is then derived from
                    // what the chip actually holds.
                    _parms.Ref.NonVolatileConfReg1 = _dataHelper.ReadAnyRegisterByte(0x02, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, "Non-volatile Configuration Register 1");
                    _parms.Ref.NonVolatileConfReg3 = _dataHelper.ReadAnyRegisterByte(0x04, (uint)_parms.AddressLengthByte, _parms.InterfaceMode, "Non-volatile Configuration Register 3");

                    SetSectorSetup();
                    break;
            }
        }

        /// <summary>
        /// This compares whole bytes against the reference copy. On any mismatch it throws
        /// VerifyFailed with the expected and actual values.
        /// </summary>
        private void VerifyRegister(uint addrByteCnt, S25XInterfaceMode QpiMode)
        {
            //CR1NV
            byte actual = _dataHelper.ReadAnyRegisterByte(0x02, addrByteCnt, QpiMode, "Non-volatile Configuration Register 1");
            if (_parms.Ref.NonVolatileConfReg1 != actual)
            { throw new ViperException(ErrorCodes.VerifyFailed, string.Format("Pre-region - Non-volatile Configuration Register 1 - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.NonVolatileConfReg1, actual)); }

            //CR3NV
            actual = _dataHelper.ReadAnyRegisterByte(0x04, addrByteCnt, QpiMode, "Non-volatile Configuration Register 3");
            if (_parms.Ref.NonVolatileConfReg3 != actual)
            { throw new ViperException(ErrorCodes.VerifyFailed, string.Format("Pre-region - Non-volatile Configuration Register 3 - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", _parms.Ref.NonVolatileConfReg3, actual)); }
        }

        /// <summary>
        /// Order matters here, because later checks override earlier ones. Bit 3 of register 3 wins
        /// over bit 2 of register 1, so uniform sectors take priority over a top hybrid layout.
        /// </summary>
        private void SetSectorSetup()
        {
            _parms.SectorSetup = S25XSectorStructureType.BottomHybridConfiguration;

            if ((_parms.Ref.NonVolatileConfReg1 & 0x4) == 0x4)
            {
                _parms.SectorSetup = S25XSectorStructureType.TopHybridConfiguration;
            }
            if ((_parms.Ref.NonVolatileConfReg3 & 0x8) == 0x8)
            {
                _parms.SectorSetup = S25XSectorStructureType.UniformSectors;
            }

            // The sector size is only touched when it is variable. It defaults to 64 KB and
            // becomes 256 KB when bit 1 of register 3 is set.
            if (_parms.SectorSizeIsVariable)
            {
                _parms.SectorSize = S25XSectorSize.Sectors64Kb;
            }

            if (_parms.SectorSizeIsVariable && (_parms.Ref.NonVolatileConfReg3 & 0x2) == 0x2)
            {
                _parms.SectorSize = S25XSectorSize.Sectors256Kb;
            }

        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            //much like v2, this validation is to ensure that the value being validated (Ref) has
            //a non-zero valid bit, indicating the value was parsed from the image.
            //Any invalid bits in the vlaue will produce an error.
            bool hasError = false;

            // OR with the usable-bit mask differs from the mask only if the value has a bit
            // outside it. For example, a value of 0x81 with mask 0x7F fails.
            if ((_parms.Ref.NonVolatileConfReg1 | _parms.ConfigurationRegisterMask1) != _parms.ConfigurationRegisterMask1)
            { errors.Add(new DriverValidationError((int)ErrorCodes.AlgoValidationError, string.Format("Invalid value in Non Volatile Configuration Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parms.Ref.NonVolatileConfReg1, _parms.ConfigurationRegisterMask1))); hasError = true; }

            if ((_parms.Ref.NonVolatileConfReg3 | _parms.ConfigurationRegisterMask3) != _parms.ConfigurationRegisterMask3)
            { errors.Add(new DriverValidationError((int)ErrorCodes.AlgoValidationError, string.Format("Invalid value in Non Volatile Configuration Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parms.Ref.NonVolatileConfReg3, _parms.ConfigurationRegisterMask3))); hasError = true; }

            // QPI_NV (CR2NV bit 6) needs QUAD_NV (CR1NV bit 1).
            if ((_parms.Ref.NonVolatileConfReg2 & 0x40) == 0x40 && (_parms.Ref.NonVolatileConfReg1 & 0x2) != 0x2)
            { errors.Add(new DriverValidationError((int)ErrorCodes.AlgoValidationError, string.Format("Invalid value in CR1NV - QPI_NV bit (CR2NV[6]) has been set, QUAD_NV bit (CR1NV[1]) must also be set - CR1NV Value:0x{0:X2}, CR2NV Value:0x{1:X2} ", _parms.Ref.NonVolatileConfReg1, _parms.Ref.NonVolatileConfReg2))); hasError = true; }

            // Run here as well, so the sector layout is known right after validation and before
            // any Run.
            SetSectorSetup();

            return hasError;
        }


        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //bypass
            return false;
        }

        #region API Methods
        public byte[] GetData(byte[] dat)
        {
            //bypass
            return null;
        }
        public byte[] PutData(byte[] dat)
        {
            //bypass
            return null;
        }
        public string Get(string msg)
        {
            //bypass
            return null;
        }
        public string Put(string cmd)
        {
            //bypass
            return null;
        }
        #endregion

    }
}
