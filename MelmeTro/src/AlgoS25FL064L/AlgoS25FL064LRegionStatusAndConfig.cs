/*
 * Reads, writes and checks a flash device's status register and configuration register 1 through
 * the IAlgoFpgaV04 API. The post step branches on the job operation. Program packs the reference
 * bytes from the algorithm settings into one 16-bit word, writes it, then reads both registers
 * back. Verify only reads back and compares, and Read copies the device bytes into the settings
 * reference. Its Validate checks those reference bytes against usable-bit masks and required
 * default bits. The pre step writes given clear values the same way and compares the readback,
 * masking the configuration byte.
 */
using System;
using System.ComponentModel;

using AlgoApi;


using AlgoFoundation;

using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;


using Newtonsoft.Json;



using ViperExceptions;


namespace MelmeTro.AlgoS25FL064L
{
   #region Enumerations

   /// <summary>
   /// Protection mode codes: each value differs from 0xFF in at most one bit (0xFD clears bit 1,
   /// 0xFB clears bit 2), and the Description text repeats the hex code.
   /// </summary>
   public enum ProtectionType
   {
      [Description("0xFF: Default Persistent Protection Mode (default)")]
      DefaultPersistentProtection = 0xFF,

      [Description("0xFD: Select Persistent Protection Mode")]
      PersistentProtectionMode    = 0xFD,

      [Description("0xFB: Select Password Protection Mode")]
      PasswordProtectionMode      =  0xFB
   }

   /// <summary>
   /// Sector layout choice with explicit values 0 to 2, so the stored number stays the same if
   /// members are reordered.
   /// </summary>
   public enum S25XSectorStructureType
   {
       UniformSectors = 0,
       BottomHybridConfiguration = 1,
       TopHybridConfiguration = 2,
   }

   /// <summary>
   /// Sector sizes in bytes: 64 * 1024 gives 65536 and 64 * 4 * 1024 gives 262144, so a member can
   /// be used directly as a byte count.
   /// </summary>
   public enum S25XSectorSize
   {
       Sectors64Kb = 64 * 1024,
       Sectors256Kb = 64 * 4 * 1024,
   }

   /// <summary>
   /// Read opcodes of the status register and configuration register 1.
   /// </summary>
   public enum RegisterReadCommand
   {
      /// <summary>
      /// Both VerifyRegister and the Read job read this register before configuration register 1.
      /// </summary>
      ReadStatusRegister = 0x05,
      ReadConfigurationRegister1 = 0x35,
   }

   #endregion Enumerations

   /// <summary>
   /// Register step that, depending on JobOperation, programs and verifies, only verifies, or reads
   /// back the status and configuration bytes held in _parms.Ref.
   /// </summary>
   [Serializable]
   public class AlgoS25FL064LPostRegionStatusAndConfig : IRun, IOperation
   {
      /// <summary>
      /// Bits that Validate requires to be set in the reference status and configuration bytes; the
      /// default of 0 makes those two checks always pass, since any value AND 0 equals 0.
      /// </summary>
      readonly byte _statusRegisterDefault;
      readonly byte _configRegisterDefault;
      AlgoS25FL064LData _dataHelper;

      #region Public Parameters

      public bool Optional => true;

      public string Name => "Device Register Setup";

      public bool ModifiesDevice => true;

      public bool RunSerial => false;

      public bool Enabled { get; set;  }

      #endregion Public Parameters

      #region Class Variables

      private readonly IAlgoFpgaV04 _apiV04;
      private AlgoS25FL064LAlgorithmSettings _parms;

      protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();



      #endregion Class Variables

      /// <summary>
      /// Stores the collaborators and the optional default bytes and enables the step; leaving out
      /// the defaults turns off the already-programmed-bits checks in Validate.
      /// </summary>
      public AlgoS25FL064LPostRegionStatusAndConfig(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings algoParameter, AlgoS25FL064LData dataHelper, byte defaultStatusReg = 0, byte defaultConfigReg = 0)
      {

         _apiV04 = apiV04;
         _parms = algoParameter;
         _dataHelper = dataHelper;
         _statusRegisterDefault = defaultStatusReg;
         _configRegisterDefault = defaultConfigReg;
         Enabled = true;

      }

      /// <summary>
      /// Writes the security (OTP) settings as per the project algorithm parameter configurations.
      /// 
      /// Data Size : 02 Bytes
      /// Note : First byte represents - Stauts Register & Second byte represents -  Configuration Register
      ///      
      /// Status Register  - || S7 || S6 || S5  ||   S4  ||   S3  ||   S2  ||     S1 || S0 ||
      /// Customer FMX Value ||    ||    ||    ||     0 ||     1 ||     0 ||      0 ||    ||
      /// Factory  FMX Value ||    ||    ||    ||       ||       ||       ||        ||    ||
      /// 
      /// Configuration Register - || CR7    ||  CR6      ||      CR5   ||  CR4      ||  CR3      ||  CR2      ||  CR1      ||  CR0      || 
      /// Customer FMX Value            ||  0        ||   0       ||   0       ||   0       ||   1       ||   0       ||    0      ||   0       ||
      /// Factory Value               ||           ||           ||           ||           ||           ||           ||           ||           || 
      /// 
      /// </summary>
      public void Run()
      {
         // Only Program, Verify and Read do anything; any other job operation leaves the device
         // untouched because there is no default branch.
         switch (_parms.JobOperation)
         {
            case AlgoApi.JobOperation.Program:
               Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

               SQspiCommandParameters writeRegisterCommand = new SQspiCommandParameters("Write Registers",
                                                              0x01,
                                                              0x01,
                                                              0x01,
                                                              0x01,
                                                              0x00,
                                                              0x00,
                                                              0x00,
                                                              0x05,
                                                              0x06,
                                                              0xFFFFFFFE,
                                                              0x00,
                                                              0xFFFFFFFF);


               // This variable is declared in the Program section but also assigned in the Read
               // section, which compiles because all switch sections share one scope; moving the
               // declaration into a block would break the Read case.
               apiResponseDetails readStatusResponse = _apiV04.ReadSpecialData((byte)RegisterReadCommand.ReadConfigurationRegister1, 0x1, 10); // Configuration Register
               // Status goes in the high byte and configuration in the low byte: StatusReg 0x1C
               // with ConfigReg1 0x08 gives 0x1C08, matching the two-byte size passed next.
               uint statusConfig = (_parms.Ref.ConfigReg1 + ((uint)_parms.Ref.StatusReg << 8));
               spiApiResponse writeResponse = this._apiV04.WriteRegister(writeRegisterCommand, statusConfig, 0x0002);
               // A failed write throws ProgrammingError before the readback, so a write the API
               // rejected is never reported as a verify mismatch.
               if (true == writeResponse.Fail)
               {
                  throw new ViperException(ErrorCodes.ProgrammingError, $" Failed to write Status Register - Status:0x{writeResponse.ResponseValue:X8} - {writeResponse.ResponseString}  ");
               }

               // Reads both registers back, so a write the API reports as passed is still checked
               // against the reference bytes.
               VerifyRegister();

               break;

            case AlgoApi.JobOperation.Verify:
               Logger.Info("   DUT{0} - Verify Only - Device Registers ", _parms.DutId);

               VerifyRegister();

               break;
            case AlgoApi.JobOperation.Read:
               // Read overwrites the reference bytes with the first response byte of each
               // register, so a later Verify or Program on the same settings object compares
               // against or writes these values.
               readStatusResponse = _apiV04.ReadSpecialData((byte)RegisterReadCommand.ReadStatusRegister, 0x1, 10); // Status Register
               Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register: ", readStatusResponse.ResponseData));
               _parms.Ref.StatusReg = readStatusResponse.ResponseData[0];

               readStatusResponse = _apiV04.ReadSpecialData((byte)RegisterReadCommand.ReadConfigurationRegister1, 0x1, 10); // Configuration Register
               Logger.Info(_apiV04.CreateStringFromBuffer("Read - Configuration Register: ", readStatusResponse.ResponseData));
               _parms.Ref.ConfigReg1 = readStatusResponse.ResponseData[0];
               break;
         }
      }

      /// <summary>
      /// Reads the status register, then configuration register 1, and compares each whole byte
      /// with the reference; the first mismatch throws VerifyFailed, so a bad status byte stops the
      /// configuration read.
      /// </summary>
      private void VerifyRegister()
      {
         apiResponseDetails readStatusResponse = _apiV04.ReadSpecialData((byte)RegisterReadCommand.ReadStatusRegister, 0x1, 10); // Status Register
         Logger.Info(_apiV04.CreateStringFromBuffer("Status Register values from device: ", readStatusResponse.ResponseData));
         if (_parms.Ref.StatusReg != readStatusResponse.ResponseData[0])
         {

            throw new ViperException(ErrorCodes.VerifyFailed,
                                 $"Status Register - Bit:[7-0] - Expected:0x{_parms.Ref.StatusReg:X2} - Actual:0x{readStatusResponse.ResponseData[0]:X2} ");
         }

         readStatusResponse = _apiV04.ReadSpecialData((byte)RegisterReadCommand.ReadConfigurationRegister1, 0x1, 10); // Configuration Register
         Logger.Info(_apiV04.CreateStringFromBuffer("Configuration Register values from device: ", readStatusResponse.ResponseData));
         if (_parms.Ref.ConfigReg1 != readStatusResponse.ResponseData[0])
         {
            throw new ViperException(ErrorCodes.VerifyFailed,
                                 $"Configuration Register - Bit:[7-0] - Expected:0x{_parms.Ref.ConfigReg1 & _parms.ConfigurationRegisterMask :X2} - Actual:0x{readStatusResponse.ResponseData[0] & _parms.ConfigurationRegisterMask:X2} ");

         }
      }

      /// <summary>
      /// Validating the Status and Configuration Register Value.
      /// CalculatedValue = C  ( U & M)                            
      /// C : Byte value of CR1 or SR1
      /// U : Bit mask for bits that are tied to '0' when read, or '1' when read
      /// M: Bit mask that masks off any bits that the customer wants to ignore pertaining to the fmx register
      ///
      ///  
      /// </summary>
      public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         // Returns true when at least one of the four mask and default checks fails, so true means
         // invalid; each problem is appended to errors, which must not be null.
         bool failed = false;
         // OR with the mask changes the result only if the value has a bit outside the mask: mask
         // 0x7C with value 0x80 gives 0xFC, which is not 0x7C, so the value is rejected.
         if ((_parms.Ref.StatusReg | this._parms.StatusRegisterMask) != _parms.StatusRegisterMask)
         {
            errors.Add(new DriverValidationError(200,
                                 $"Invalid value in Status Register - Value:0x{_parms.Ref.StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
            failed = true;
         }

         // AND with the default keeps only the required bits, and all of them must be set: default
         // 0x04 with value 0x18 gives 0x00, not 0x04, so an error is added.
         if ((_parms.Ref.StatusReg & this._statusRegisterDefault) != _statusRegisterDefault)
         {
            errors.Add(new DriverValidationError(200,
                                 $"Invalid value in Status Register - Value:0x{_parms.Ref.StatusReg:X2} - Already programmed bits:0x{_statusRegisterDefault:X2} "));
            failed = true;
         }

         // Same usable-bit test for configuration register 1, reported with code 201.
         if ((_parms.Ref.ConfigReg1 | this._parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
         {
            errors.Add(new DriverValidationError(201,
                                 $"Invalid value in Configuration Register - Value:0x{_parms.Ref.ConfigReg1:X2} - Usable bit Mask:0x{_parms.ConfigurationRegisterMask:X2} "));
            failed = true;
         }

         // Same required-bit test for configuration register 1, against the constructor's default
         // configuration byte.
         if ((_parms.Ref.ConfigReg1 & this._configRegisterDefault) != _configRegisterDefault)
         {
            errors.Add(new DriverValidationError(200,
                                 $"Invalid value in Configuration Register - Value:0x{_parms.Ref.ConfigReg1:X2} - Already programmed bits:0x{_configRegisterDefault:X2} "));
            failed = true;
         }

         // When CR1 bit 3 (0x08) is set, status bits 4 to 2 (0x1C) must all be set: ConfigReg1
         // 0x08 with StatusReg 0x0C gives 0x0C, not 0x1C, so an error is added.
         if (((_parms.Ref.ConfigReg1 & 0x08) == 0x08)
            &&
               ((_parms.Ref.StatusReg & 0x1C) != 0x1C)
            )
         {
            errors.Add(new DriverValidationError(201,
                                 $"Invalid value in Status Register 1 - BP_NV bit (CR1[3]) has been set, BP bits (SR1[4:2]) must also be set - Configuration Register 1 Value:0x{_parms.Ref.ConfigReg1:X2}, Status Register 1 Value:0x{_parms.Ref.StatusReg:X2} "));
         }

         return failed;
      }

      #region Not Required

      /// <summary>
      /// Stubs for the rest of the interface: Test returns false and the data and string accessors
      /// return null.
      /// </summary>
      public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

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

      #endregion Not Required
   }

   /// <summary>
   /// Register step that, in every job, writes the given clear values to the status and
   /// configuration registers and then reads both back and checks them.
   /// </summary>
   [Serializable]
   public class AlgoS25FL64LPreRegionStatusAndConfig : IRun, IOperation
   {
      AlgoS25FL064LData _dataHelper;


      #region Public Parameters

      public bool Optional => true;

      public string Name => "Clear Device Register";

      public bool ModifiesDevice => true;

      public bool RunSerial => false;

      public bool Enabled { get;  set; }

      #endregion Public Parameters

      #region Class Variables

      private readonly IAlgoFpgaV04 _apiV04;
      private AlgoS25FL064LAlgorithmSettings _parms;

      /// <summary>
      /// Target bytes for the clear write; both default to 0 in the constructor.
      /// </summary>
      private byte _statusRegClearValue;
      private byte _configRegClearValue;
      /// <summary>
      /// Bits of the configuration readback that take part in the comparison; the default 0xFF
      /// compares the whole byte, and a cleared mask bit is ignored on both sides.
      /// </summary>
      private byte _maskOtpBitsConfigReg;

      protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


      #endregion Class Variables

      #region Public Functions


      public AlgoS25FL64LPreRegionStatusAndConfig(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parms, AlgoS25FL064LData dataHelper, byte statusRegClearValue = 0, byte configRegClearValue = 0, byte maskOtpBitsConfigReg = 0xFF)
      {

         _apiV04 = apiV04;
         _parms = parms;
         _dataHelper = dataHelper;
         Enabled = true;

         _statusRegClearValue = statusRegClearValue;
         _configRegClearValue = configRegClearValue;
         _maskOtpBitsConfigReg = maskOtpBitsConfigReg;
      }

      public void Run()
      {
         SQspiCommandParameters writeRegisterCommand = new SQspiCommandParameters("Write Status and Configuration Register",
                                                              0x01,
                                                              0x01,
                                                              0x01,
                                                              0x01,
                                                              0x00,
                                                              0x00,
                                                              0x00,
                                                              0x05,
                                                              0x06,
                                                              0xFC,
                                                              0x00,
                                                              0b1011_1111);

         apiResponseDetails readConfigResponse = _apiV04.ReadSpecialData((byte)RegisterReadCommand.ReadConfigurationRegister1, 0x1, 10); // Read Configuration Register
         // Packs the clear values like the post step, with status in the high byte: status 0x00
         // with config 0x10 gives 0x0010, written as two bytes.
         spiApiResponse writeResponse = this._apiV04.WriteRegister( writeRegisterCommand, _configRegClearValue + ((uint)_statusRegClearValue << 0x08), 0x0002);
         if (true == writeResponse.Fail)
         {
            throw new ViperException(ErrorCodes.ProgrammingError, $" Failed to write Status and Configuration Register - Status: {writeResponse.ResponseValue:X}  ");
         }

         apiResponseDetails readStatusResponse = _apiV04.ReadSpecialData((byte)RegisterReadCommand.ReadStatusRegister, 0x1, 10); // Read Status Register
         Logger.Info(_apiV04.CreateStringFromBuffer("Status Register value from device: ", readStatusResponse.ResponseData));
         // The status byte must match exactly, so any status bit that stays set after the write
         // fails the step.
         if (_statusRegClearValue != readStatusResponse.ResponseData[0])
         {
            throw new ViperException(ErrorCodes.VerifyFailed,
                                 $"Failed to Clear Status Register - Bit:[7-0] - Expected:0x{_statusRegClearValue:X} - Actual:0x{readStatusResponse.ResponseData[0]:X} ");
         }

         readConfigResponse = _apiV04.ReadSpecialData((byte)RegisterReadCommand.ReadConfigurationRegister1, 0x1, 10); // Read Configuration Register
         Logger.Info(_apiV04.CreateStringFromBuffer("Configuration Register value from device: ", readConfigResponse.ResponseData));
         // Only masked bits are compared: clear value 0x00, mask 0xFB and device byte 0x04 give
         // 0x00 on both sides, so the step passes.
         if ((_configRegClearValue & _maskOtpBitsConfigReg) != (readConfigResponse.ResponseData[0] & _maskOtpBitsConfigReg))
         {
            throw new ViperException(ErrorCodes.VerifyFailed,
                                 $"Failed to Clear Configuration Register - Bit:[7:0] - Expected:0x{_configRegClearValue & _maskOtpBitsConfigReg:X} - Actual:0x{readConfigResponse.ResponseData[0]  & _maskOtpBitsConfigReg:X} ");

         }
      }

      /// <summary>
      /// Has no checks and always returns false, so this step never reports validation errors.
      /// </summary>
      public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

      #endregion Public Functions

      #region Not Required

      public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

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

      #endregion Not Required
   }
}
