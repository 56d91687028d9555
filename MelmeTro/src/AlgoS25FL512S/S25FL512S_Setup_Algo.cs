using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL512S
{
    [Serializable]
    public class AlgoS25FL512SPostRegionStatusAndConfig : IRun
    {
        #region ALGO PARAMETERS

        private byte _statusRegisterDefault;    // Default value of the Status Register before programing

        private byte _configRegisterDefault;    // Default value of the Configuration Register before programming
        #endregion ALGO PARAMETERS

        #region IRun PARAMETERS

        #region Operation Properties

        /// <summary>
        /// Allows DOM to query this operation to see if it can be skipped.
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The name of the operation
        /// </summary>
        public string Name
        {
            get { return "Device Register Setup"; }
        }

        /// <summary>
        /// Determines if this operation changes data in the 
        /// device, or if it is will only read from the device.
        /// </summary>
        /// <value><c>true</c> if device is modified; otherwise, <c>false</c>.</value>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Determines if the run operation spawns threads to
        /// handle operation steps.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        private bool _enabled;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AlgoS25FL512SPostRegionStatusAndConfig"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        #endregion Operation Properties
        #endregion IRun PARAMETERS

        #region IMPLEMENTATION

        private IAlgoFpgaV04 _api;
        private AlgoS25FL512SAlgorithmSettings _parms;
        /// <summary>
        /// Initializes a new instance of the <see cref="AlgoS25FL512SPostRegionStatusAndConfig"/> class.
        /// </summary>
        /// <param name="api">Instance of AlgoApi to use for programming</param>
        /// <param name="algoParameter">Reference to the algo parameter file</param>
        /// <param name="defaultStatusReg">Default value of the Status Register before programing</param>
        /// <param name="defaultConfigReg">Default value of the Configuration Register before programming</param>
        public AlgoS25FL512SPostRegionStatusAndConfig(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings algoParameter, byte defaultStatusReg = 0x00, byte defaultConfigReg = 0x00)
        {
            _api = api;
            _parms = algoParameter;
            _statusRegisterDefault = defaultStatusReg;
            _configRegisterDefault = defaultConfigReg;
            Enabled = true;
        }

        /// <summary>
        /// Wraps the run sequence for this operation
        /// <remarks>
        /// This operation writes the config-info to 
        /// the device (the Dom provides this information) 
        /// then verifies the data
        /// </remarks>
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters query;
            spiApiResponse response;
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    /* Read Configuration Register 1,  We need to mask the user input to only program new values */
                    query = new SQspiCommandParameters("Read Configuration Register", ReadCommand.ReadConfigurationRegister, 1, 0, 1, 0U, 0U, 0U);
                    response = _api.ReadDataFifo(query, 0, 1, 1, out var cr1);
                    // Bits 0x28 of the current CR1 are kept as the device reports them, whatever
                    // the user value holds there, and only the remaining user bits are added.
                    // Example: user value 0x02 and device CR1 0xA8 give 0x02 | 0x28 = 0x2A.
                    var cr1Data = (byte)(_parms.Ref.ConfigReg1 | (cr1[0] & 0x28));
                    // Write SR1NV and CR1NV
                    query = new SQspiCommandParameters("Write Status and Configuration Registers", WriteCommand.WriteRegister_0x01, 1, 1, 1, 0U, 0U, 0U, 5U, 6U, 0xFFFFFFFE, 0U, 0xFFFFFFFF);
                    response = _api.WriteCmdFifoData(query, 0, new byte[2] { _parms.Ref.StatusReg, cr1Data }, true, true);
                    if (response.Fail)
                    {
                        throw new ViperException((AlgoFoundation.ErrorCodes)6, string.Format(" Failed to Write Status and Configuration Register - Status:0x{0:X8} - {1}  ",
                        response.ResponseValue, response.ResponseString));
                    }
                    // Verification runs only after a write that reported no failure; a failed
                    // write throws before any read-back.
                    VerifyRegister();
                    break;
                case JobOperation.Verify:
                    VerifyRegister();
                    break;
                case JobOperation.Read:
                    /* Read NV status-register 1*/
                    query = new SQspiCommandParameters("Read Status Register 1", ReadCommand.ReadStatusRegister_1, 1, 0, 1, 0U, 0U, 0U);
                    response = _api.ReadDataFifo(query, 0, 1, 1, out var returnvalue);
                    Logger.Info("Read - Status Register: {0}", returnvalue[0].ToString("X2"));
                    // In Read mode the device values replace the reference values, so a later
                    // Verify compares against what was read here.
                    _parms.Ref.StatusReg = returnvalue[0];
                    query = new SQspiCommandParameters("Read Configuration Register", ReadCommand.ReadConfigurationRegister, 1, 0, 1, 0U, 0U, 0U);
                    response = _api.ReadDataFifo(query, 0, 1, 1, out var returnvalue2);
                    Logger.Info("Read - Configuration Register: {0}", returnvalue2[0].ToString("X2"));
                    _parms.Ref.ConfigReg1 = returnvalue2[0];
                    break;
                default: break;
            }
        }
        /// <summary>
        /// Compares the whole status byte against the reference with no mask, so any differing bit
        /// fails; the CR1 check below also compares all eight bits.
        /// </summary>
        private void VerifyRegister()
        {
            /* Read NV status-register 1*/
            SQspiCommandParameters query = new SQspiCommandParameters("Read Status Register 1", ReadCommand.ReadStatusRegister_1, 1, 0, 1, 0U, 0U, 0U);
            _api.ReadDataFifo(query, 0, 1, 1, out var returnvalue);

            Logger.Info("Status Register values from device: {0}", returnvalue[0].ToString("X2"));

            // comparing the status register read.
            if (_parms.Ref.StatusReg != returnvalue[0])
            {
                throw new ViperException((AlgoFoundation.ErrorCodes)11, String.Format(
                    "Status Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ",
                    _parms.Ref.StatusReg, returnvalue[0]));
            }
            /* Read NV configuration-register 1*/
            query = new SQspiCommandParameters("Read Configuration Register", ReadCommand.ReadConfigurationRegister, 1, 0, 1, 0U, 0U, 0U);
            _api.ReadDataFifo(query, 0, 1, 1, out var returnvalues);

            Logger.Info("Configuration Register value from device: {0}", returnvalues[0].ToString("X2"));
            // Comparing the configuration register 1 read.
            if (_parms.Ref.ConfigReg1 != returnvalues[0])
            {
                throw new ViperException((AlgoFoundation.ErrorCodes)11, String.Format(
                    "Configuration Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ",
                    (_parms.Ref.ConfigReg1 & _parms.ConfigurationRegisterMask),
                    (returnvalues[0]) & _parms.ConfigurationRegisterMask));
            }

        }

        #region Configuration Validation

        /// <summary>
        /// Validates all configuration options for this algorithm layer.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns><c>true</c> if this instance has errors; otherwise, <c>false</c>.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool configError = false;
            // Check for valid SR
            if ((_parms.Ref.StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200, string.Format(
                    "Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    _parms.Ref.StatusReg, _parms.StatusRegisterMask)));
                configError = true;
            }
            // Check for necessary bits
            if ((_parms.Ref.StatusReg & _statusRegisterDefault) != _statusRegisterDefault)
            {
                errors.Add(new DriverValidationError(200, string.Format(
                    "Invalid value in Status Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ",
                    _parms.Ref.StatusReg, _statusRegisterDefault)));
                configError = true;
            }
            // Check for valid CR
            if ((_parms.Ref.ConfigReg1 | _parms.ConfigurationRegisterMask) != _parms.ConfigurationRegisterMask)
            {
                errors.Add(new DriverValidationError(201, string.Format(
                    "Invalid value in Configuration Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    _parms.Ref.ConfigReg1, _parms.ConfigurationRegisterMask)));
                configError = true;
            }

            // Check for necessary bits
            if ((_parms.Ref.ConfigReg1 & _configRegisterDefault) != _configRegisterDefault)
            {
                errors.Add(new DriverValidationError(200, string.Format(
                    "Invalid value in Configuration Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ",
                    _parms.Ref.ConfigReg1, _configRegisterDefault)));
                configError = true;
            }
            // If BP_NV configuration bit is set - set corresponding BP0 NV - BP2 NV status register bits (SR[4:2])
            if (((_parms.Ref.ConfigReg1 & 0x08) == 0x08) &&
                (((_parms.Ref.StatusReg & 0x1C) != 0x1C)))
            {
                errors.Add(new DriverValidationError(201, string.Format(
                    "Invalid value in Status Register 1 - BP_NV bit (CR1[3]) has been set, BP bits (SR1[4:2]) must also be set - Configuration Register 1 Value:0x{0:X2}, Status Register 1 Value:0x{1:X2} ",
                    _parms.Ref.ConfigReg1, _parms.Ref.StatusReg)));
                configError = true;
            }
            return configError;
        }

        #endregion Configuration Validation

        #region IRun Stub Functions

        /// <summary>
        /// Test is not used by IRun Operations
        /// </summary>
        /// <param name="errors"></param>
        /// <returns>not used. always returns false</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        // Serial drivers are queried to transport information about themselves 
        // to other drivers - ie. the DOM. This is the profile.

        /// <summary>
        /// These will be provided by the 
        /// base class for serial drivers
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }

        #endregion IRun Stub Functions

        #endregion IMPLEMENTATION
        // Get access to the logger
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
    /// <summary>
    /// Configuration wrapper for PPB Setting operation.  Used to
    /// set persistent protection bits in the device.
    /// <remarks>
    ///  <para> 
    ///  - Class may be extended and augmented with Attributes for
    /// presentations and containerized operations that give additional
    /// config. capabilities.
    /// </para>
    /// </remarks>
    /// </summary>
    [Serializable]
    public class AlgoS25FL512SPpbSettings : IRun
    {
        private long _numberOfPpbRegisters;
        private IAlgoFpgaV04 _api;
        private AlgoS25FL512SAlgorithmSettings _parms;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlgoS25FL512SPpbSettings" /> class.
        /// </summary>
        /// <param name="api">Instance of AlgoApi to use for programming</param>
        /// <param name="parms">Reference to the algo parameter file</param>
        public AlgoS25FL512SPpbSettings(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // The count depends on the settings at construction time. Validate recomputes it so
            // that later changes to the settings are picked up.
            _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
        }

        #region IRun Members

        #region Operation Properties

        /// <summary>
        /// Allows DOM to query this operation to see if it can be skipped.
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The name of the operation
        /// </summary>
        public string Name
        {
            get { return "Security Settings"; }
        }

        /// <summary>
        /// Determines if this operation changes data in the 
        /// device, or if it is will only read from the device.
        /// </summary>
        /// <value><c>true</c> if device is modified; otherwise, <c>false</c>.</value>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Determines if the run operation spawns threads to
        /// handle operation steps.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether [enabled].
        /// </summary>
        /// <value><c>true</c> if [enabled]; otherwise, <c>false</c>.</value>
        [Configurable("Set Persistent Protection Bit - Enable",
            ConfigurationAccess.Algorithm,
               "Enables the Persistent Protection bit register operation\n" +
               " Disabling this operation can reduce overhead time if the operation is not needed.")
               ]
        public bool Enabled { get; set; }

        /// <summary>
        /// Range list that marks each set of regions to be marked for a particular permission.
        /// </summary>
        [Configurable("Set Persistent Protection Bit", 
            ConfigurationAccess.ReadOnly, "Persistent Protection Bit Array" , ConfigurationPresentation.List)]
        public byte[] Regions { get; set; }
        /// <summary>
        /// Gets or sets persistent protection bits that specify valid PPB registers.
        /// </summary>
        [Configurable("Set Persistent Protection Bits (PPB)",
            ConfigurationAccess.Environment,
               "Enter the indexes of the Persistent Protection Bit registers to be set to 0x00(Protected)\n" +
               "See Notes for more info...",
               ConfigurationPresentation.Basic)
        ,DependentConfigurable("Set Persistent Protection Bit - Enable")]
        public string PersistentProtectionBits { get; set; }

        #endregion 

        private byte _readPpbCommand = ReadCommand.ReadPpb;
        #region Algo - Run

        /// <summary>
        /// Wraps the run sequence for this operation
        /// <remarks>
        /// This operation programs, verifies or just reads a range of Permission Object Regions to an array.
        /// </remarks>
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                
                case JobOperation.Program:
                    ProgramPersistentProtectionBits();
                    VerifyPersistentProtectionBits();
                    break;
                case JobOperation.Verify:
                    VerifyPersistentProtectionBits();
                    break;
                case JobOperation.Read:
                    ReadSectorProtection();
                    break;
                default:
                    break;
                
            }
        }
        
        private void VerifyPersistentProtectionBits()
        {
            // Logs the current protection map first; the per-index comparison below then reads
            // each PPB again.
            ReadSectorProtection();
            for (int i = 0; i < _numberOfPpbRegisters; i++)
            {
                long address = GetAddressFromRegionIndex(i);
                SQspiCommandParameters query = new SQspiCommandParameters("Read PPB",
                    _readPpbCommand,
                    1, 1, 1, 4, 0U, DummyClocks.Cypress_8bit);
                _api.ReadDataFifo(query, (uint)address, 1, 1, out var pp);
                // Regions is built by Validate and has one entry per PPB, so Validate must run
                // before Run. 0x00 means protected and 0xFF means unprotected.
                if (pp[0] != Regions[i])
                {
                    throw new ViperException((ErrorCodes)11,
                        string.Format("Verify Persistent Protection Bits Error: PPB Region Index {0} - Address 0x{1:X4} - Expected:0x{2:X2} - Actual:0x{3:X2} ",
                            i, address, Regions[i], pp[0]));
                }
            }
        }
      
        /// <summary>
        /// Maps a PPB index to an address inside the sector it guards. Uniform layouts use index *
        /// sector size.
        /// </summary>
        private long GetAddressFromRegionIndex(int regionIndex)
        {
            if (_parms.SectorSetup ==S25XSectorStructureType.BottomHybridConfiguration)
            {
                // Bottom configuration uses 4KB sectors until all possible 4KB have been used
                if (regionIndex < 32)
                {
                    return regionIndex * 0x1000;
                }
                // last (_numberOfPpbRegisters - 30) are the 256KB sectors
                return ((regionIndex - 30) * (uint)_parms.SectorSize);
            }
            
            if (_parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration)
            {
                // Top configuration uses 4KB sectors until there is enough room for a 256KB sector
                // first (_numberOfPpbRegisters - 32) are the 256KB sectors
                if (regionIndex <= (_numberOfPpbRegisters - 33))
                {
                    return (regionIndex * (uint)_parms.SectorSize);
                }
                else // last (_numberOfPpbRegisters - 32) are the 4KB sectors
                {
                    return (regionIndex - (_numberOfPpbRegisters - 32)) * 0x1000 + (_numberOfPpbRegisters - 32)* (uint)_parms.SectorSize;
                }
            }
            return (regionIndex * (uint)_parms.SectorSize);
        }
        
        private void ReadSectorProtection()
        {
            SQspiCommandParameters query = new SQspiCommandParameters("Read PPB",
                    _readPpbCommand,
                    1, 1, 1, 4, 0U, DummyClocks.Cypress_8bit);

            // Index 0 is read at address 0 before the loop, and the loop starts at 1. Runs of
            // equal values are merged into one log line each.
            _api.ReadDataFifo(query, 0, 1, 1, out byte[] pp);
            byte lastPpbValue = pp[0];
            int lastIndex = 0;
            for (int i = 1; i < _numberOfPpbRegisters; i++)
            {
                long address = GetAddressFromRegionIndex(i);
                _api.ReadDataFifo(query, (uint)address, 1, 1, out byte[] returnValue);
                // last sector always goes to the end of the area
                if (i == _numberOfPpbRegisters- 1)
                {
                    if (returnValue[0] == lastPpbValue)
                    {
                        Logger.Info($"Persistent Protection Registers {lastIndex} - {i} == {FormatPpbValue(lastPpbValue)}");
                    }
                    else
                    {
                        Logger.Info($"Persistent Protection Registers {lastIndex} - {i-1} == {FormatPpbValue(lastPpbValue)}");
                        Logger.Info($"Persistent Protection Registers {i} - {i} == {FormatPpbValue(returnValue[0])}");
                    }
                }
                else if (returnValue[0] != lastPpbValue)
                {
                    Logger.Info($"Persistent Protection Registers {lastIndex} - {i - 1} == {FormatPpbValue(lastPpbValue)}");
                    lastPpbValue = returnValue[0];
                    lastIndex = i;
                }
            }
        }
        private string FormatPpbValue(byte ppbValue)
        {
            string status = "";
            if (ppbValue == 0x00)
            {
                status = " - Protected";
            }
            return $"0x{ppbValue:X2}{ status }";
        }
        private void ProgramPersistentProtectionBits()
        {
            for (int i = 0; i < Regions.Length; i++)
            {
                // Only entries marked protected (0x00) send a command. Unprotected entries are
                // skipped, and no command here clears a PPB.
                if (Regions[i] == 0)
                {
                    // Although the address is ignored by the device it is good practice to 
                    // write with the address of the 4KB sector containing the PPB
                    uint address = (uint) GetAddressFromRegionIndex(i);
                    SQspiCommandParameters query = new SQspiCommandParameters("Set Persistent Protection Bit",
                        WriteCommand.SetPersistentProtectionBit,
                        1, 1, 0, 4, 0, 0, 5, 6, 0xFC, 0, 0xFF);

                    spiApiResponse rsp = _api.WriteCmdFifoData(query, address, Array.Empty<byte>(), true, true);
                    if (rsp.Fail)
                    {
                        throw new ViperException((ErrorCodes)6, string.Format(" Failed to write PPB Register At Address {0:X2}- Status:0x{1:X8} - {2}  ", address, rsp.ResponseValue, rsp.ResponseString));
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The result is size divided by the byte value of the sector-size enum, plus 30 for hybrid
        /// layouts. Example: 0x4000000 bytes with 0x40000-byte sectors gives 256 uniform or 286
        /// hybrid.
        /// </summary>
        public static long PpbRegistersCount(long sizeInBytes, S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            if (sectorSetup == S25XSectorStructureType.UniformSectors)
            {
                return sizeInBytes / (uint)sectorSize;
            }
            else
            {
                return (sizeInBytes /(uint)sectorSize) + 30;
            }
        }
        #region Algo - Validation

        /// <summary>
        /// Validates all configuration options for this algorithm layer.
        /// </summary>
        /// <param name="errors">The error container.</param>
        /// <returns><c>true</c> if this instance has errors; otherwise, <c>false</c>.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
            
            // Filter out white space
            try
            {
                // Whitespace is removed and null becomes empty, so " 1, 3-5 " is parsed as
                // "1,3-5".
                PersistentProtectionBits = Regex.Replace(PersistentProtectionBits, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                PersistentProtectionBits = "";
            }

            // Regions is rebuilt on every call, so protections from an earlier definition never
            // carry over.
            Regions = new byte[_numberOfPpbRegisters];
            // set the entire regions array to unprotected
            // only the regions listed by the user are set to protected
            for (int i = 0; i < Regions.Length; i++)
            {
                // 0xFF indicates unprotected
                Regions[i] = 0xff;
            }
            // An empty definition leaves every entry at 0xFF, so programming sets no PPB.
            if (PersistentProtectionBits.Equals(String.Empty))
            {
                return false;// empty region definition is valid
            }
            else
            {
                // Only digits, commas and hyphens pass. An empty item such as the one in "1,,2"
                // passes here but matches neither pattern below, so it is reported as an invalid
                // definition.
                Regex rxBadChar = new Regex("[^0-9,-]");
                if (rxBadChar.IsMatch(PersistentProtectionBits))
                {
                    errors.Add(new DriverValidationError(200, String.Format(
                        "Invalid Character \"{0}\" in PPB enabled Regions Definition: {1} ", rxBadChar.Match(PersistentProtectionBits), PersistentProtectionBits)));
                    return true;
                }
                // none empty sting
                Regex rxRange = new Regex(@"^[0-9]+-[0-9]+$");
                Regex rxIndex = new Regex(@"^[0-9]+$");
                string[] ppbs = PersistentProtectionBits.Split(',');
                int lastIndex = 0;
                for (int i = 0; i < ppbs.Length; i++)
                {
                    string ppb = ppbs[i];
                    if (rxRange.IsMatch(ppb))
                    {
                        string[] rr = ppb.Split('-');
                        int lowerBound, upperBound;
                        // TryParse also fails on a digit string too large for int.
                        if (!int.TryParse(rr[0], out lowerBound))
                        {
                            errors.Add(new DriverValidationError(200, String.Format(
                                 "Error parsing lower PPB region range index. PPB range: {0}", ppb)));
                            return true;
                        }
                        if (!int.TryParse(rr[1], out upperBound))
                        {

                            errors.Add(new DriverValidationError(200, String.Format(
                                "Error parsing upper PPB region range index. PPB range: {0}", ppb)));
                            return true;
                        }
                        // Checking the upper bound is enough, because the next check rejects lower
                        // > upper.
                        if (upperBound >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(200, String.Format(
                                "PPB region index cannot be higher than highest PPB region index. PPB range: {0} highest PPB region index {1}", ppb, _numberOfPpbRegisters-1)));
                            return true;
                        }
                        if (lowerBound > upperBound)
                        {
                            errors.Add(new DriverValidationError(200, String.Format(
                                "Lower PPB region index cannot be higher than upper PPB region index when defining a PPB region range. PPB region range: {0}", ppb)));
                            return true;
                        }
                        // Items must strictly ascend and must not overlap the previous item; the
                        // first item is exempt, so it may start at 0. Example: "0-3,5,7-9" is
                        // accepted, while "5,3" and "0-3,3" are rejected.
                        if (lowerBound <= lastIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError(200, String.Format(
                                "PPB region ranges must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {0}", ppb)));
                            return true;
                        }
                        lastIndex = upperBound;
                        for (int j = lowerBound; j <= upperBound; j++)
                        {
                            // 0x00 indicates protected
                            Regions[j] = 0x00;
                        }
                    }
                    else if (rxIndex.IsMatch(ppb))
                    {
                        if (!int.TryParse(ppb, out int index))
                        {

                            errors.Add(new DriverValidationError(200, String.Format(
                                "Error parsing PPB region index. PPB region index: {0}", ppb)));
                            return true;
                        }
                        if (index >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(200, String.Format(
                                "PPB region index cannot be higher than highest PPB region index. PPB region index: {0} highest PPB region index {1}", ppb, _numberOfPpbRegisters - 1)));
                            return true;
                        }
                        
                        // Same ordering rule for single indexes: each must be greater than the
                        // previous item's last index.
                        if (index <= lastIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError(200, String.Format(
                                "PPB region indexes must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {0}", ppb)));
                            return true;
                        }
                        lastIndex = index;
                        Regions[index] = 0x00;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(200, String.Format(
                            "Invalid PPB region range definition \"{0}\" in PPB region range Definition: {1} ", ppb, PersistentProtectionBits)));
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Test is not used by IRun Operations
        /// </summary>
        /// <param name="errors"></param>
        /// <returns>not used. always returns false</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        // Serial drivers are queried to transport information about themselves 
        // to other drivers - ie. the DOM. This is the profile.

        /// <summary>
        /// These will be provided by the 
        /// base class for serial drivers
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }

        #endregion IRun Members
        // Get access to the logger
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
    /// <summary>
    /// PreRun register configuration class.
    /// </summary>
    [Serializable]
    public class AlgoS25FL512SPreRegionStatusAndConfig : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoS25FL512SAlgorithmSettings _parms;
        private byte _statusRegClearValue;
        private byte _configRegClearValue;
        #region IMPLEMENTATION

        /// <summary>
        /// Initializes a new instance of the <see cref="AlgoS25FL512SPreRegionStatusAndConfig"/> class.
        /// </summary>
        /// <param name="api">Instance of AlgoApi to use for programming</param>
        /// <param name="parms">Reference to the algo parameter file</param>
        /// <param name="statusRegClearValue">The status register clear value.</param>
        /// <param name="configRegClearValue">The config register clear value.</param>
        public AlgoS25FL512SPreRegionStatusAndConfig(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parms, byte statusRegClearValue = 0x00, byte configRegClearValue = 0x00)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _statusRegClearValue = statusRegClearValue;
            _configRegClearValue = configRegClearValue;
        }

        #region IRun Members

        #region Operation Properties

        /// <summary>
        /// Allows DOM to query this operation to see if it can be skipped.
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The name of the operation
        /// </summary>
        public string Name
        {
            get { return "Clear Device Register"; }
        }

        /// <summary>
        /// Determines if this operation changes data in the 
        /// device, or if it is will only read from the device.
        /// </summary>
        /// <value><c>true</c> if device is modified; otherwise, <c>false</c>.</value>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Determines if the run operation spawns threads to
        /// handle operation steps.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AlgoS25FL512SPreRegionStatusAndConfig"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        #endregion Operation Properties

        /// <summary>
        /// Wraps the run sequence for this operation.
        /// <remarks>
        /// This operation clears the NV-Status and NV-Configuration
        /// registers by executing Write-Status-Register (0x01) and
        /// verifies the written values.
        /// </remarks>
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters query = new SQspiCommandParameters("Read Configuration Register", ReadCommand.ReadConfigurationRegister, 1, 0, 1, 0U, 0U, 0U);
            spiApiResponse response = _api.ReadDataFifo(query, 0, 1, 1, out var cr1);
            // Bits 0x2C (CR1 bits 5, 3 and 2) are carried into the clear value instead of being
            // cleared, both from the device and from the reference. Example: device 0x24 and
            // reference 0x08 turn a clear value of 0x00 into 0x2C.
            byte configRegClearValue = (byte)(_configRegClearValue | (cr1[0] & 0x2C));
            configRegClearValue |= (byte)(_parms.Ref.ConfigReg1 & 0x2C);
            Logger.Info("Config Register clear value: {0}", configRegClearValue.ToString("X2"));

            // Write Value
            query = new SQspiCommandParameters("Write Status and Configuration Register", WriteCommand.WriteRegister_0x01, 1, 0, 1, 0U, 0U, 0U, 5U, 6U, 0xFCU, 0U, 0xBFU);
            response = _api.WriteCmdFifoData(query, 0, new byte[2] { _statusRegClearValue, configRegClearValue }, true, true);
            if (response.Fail)
            {
                throw new ViperException((ErrorCodes)6, string.Format(" Failed to write Status and Configuration Register - Status: {0:X}  ",
                response.ResponseValue));
            }
            // Read and Verify Status Value
            query = new SQspiCommandParameters("Read Status Register 1", ReadCommand.ReadStatusRegister_1, 1, 0, 1, 0U, 0U, 0U);
            response = _api.ReadDataFifo(query, 0, 1, 1, out var returnValue);
            Logger.Info("Status Register value from device: {0}", returnValue[0].ToString("X2"));
            // The status register must read back exactly as written, all eight bits.
            if (_statusRegClearValue != returnValue[0])
            {
                throw new ViperException((ErrorCodes)11, string.Format("Failed to Clear Status Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _statusRegClearValue, returnValue[0]));
            }
            // Read and Verify Config Value
            query = new SQspiCommandParameters("Read Configuration Register", ReadCommand.ReadConfigurationRegister, 1, 0, 1, 0U, 0U, 0U);
            response = _api.ReadDataFifo(query, 0, 1, 1, out var returnValues);
            Logger.Info("Configuration Register value from device: {0}", returnValues[0].ToString("X2"));
            // Mask 0xD3 is the complement of 0x2C, so this check covers only the bits that were
            // actually cleared. The carried bits 5, 3 and 2 are checked separately in
            // VerifyOtpBits.
            if ((configRegClearValue & 0xD3) != (returnValues[0] & 0xD3))
            {
                throw new ViperException((ErrorCodes)11, string.Format("Failed to Clear Configuration Register - Bit:[7:0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                    (configRegClearValue & 0xD3), (returnValues[0] & 0xD3)));
            }
            VerifyOtpBits();
        }

        /// <summary>
        /// Fails when the device's CR1 bits 0x2C differ from the reference's. Because Run ORs both
        /// sources into the write, the device must already hold no 0x2C bit that the reference
        /// lacks.
        /// </summary>
        private void VerifyOtpBits()
        {
            //Read configuration register
            SQspiCommandParameters query = new SQspiCommandParameters("Read Configuration Register", ReadCommand.ReadConfigurationRegister, 1, 0, 1, 0U, 0U, 0U);
            _api.ReadDataFifo(query, 0, 1, 1, out var returnValues);
            // Read and Verify Config Value
            if ((_parms.Ref.ConfigReg1 & 0x2C) != (returnValues[0]& 0x2C))
            {
                throw new ViperException((ErrorCodes)11, string.Format("Configuration Register 1 - Bit:[7:0] - Expected:0x{0:X} - Actual:0x{1:X} ",
                    _parms.Ref.ConfigReg1 & 0x2C, (returnValues[0] & 0x2C)));
            }
        }

        #region Configuration Validation

        /// <summary>
        /// Validates all configuration options for this algorithm layer.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns><c>true</c> if this instance has errors; otherwise, <c>false</c>.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            
            return false;
        }
        #endregion Configuration Validation

        /// <summary>
        /// Test is not used by IRun Operations
        /// </summary>
        /// <param name="errors"></param>
        /// <returns>not used. always returns false</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        // Serial drivers are queried to transport information about themselves 
        // to other drivers - ie. the DOM. This is the profile.

        /// <summary>
        /// These will be provided by the 
        /// base class for serial drivers
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }

        #endregion IRun Members

        #endregion IMPLEMENTATION
        // Get access to the logger
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
