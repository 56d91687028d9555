/*
 * Sets and checks the persistent protection bit (PPB) of each protection region of the flash
 * device, from a user-entered list of region indexes. Validate parses PersistentProtectionBits,
 * such as "0-3,10", into Regions, one byte per region, with 0x00 for regions to protect and 0xFF
 * elsewhere. Run counts the regions from the sector layout in the shared settings. For Program it
 * sends the set command to every 0x00 region and then reads each region back, for Verify it only
 * reads back, and for Read it logs runs of equal PPB values. GetAddressFromRegionIndex turns a
 * region index into the device address that every PPB command uses.
 */
using System;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using ViperExceptions;
using AlgoFoundation;
using MelmeTro.AlgoS25FL512S;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace MelmeTro.AlgoS25FL127S
{
    [Serializable]
    public class AlgoS25FL127SPpbSettings : IRun, IOperation
    {
        /// <summary>
        /// Region count: 271 for hybrid layouts and 64 for uniform. Run sets it from SectorSetup,
        /// while Validate sets it from the requested Status Register 2 mask 0x80.
        /// </summary>
        private long _numberOfPpbRegisters;
        private IAlgoFpgaV04 _api;
        private AlgoS25FL127SAlgorithmSettings _parms;
        private byte _readPpbCommand = 0xE2;  // This flash can only read PPB register by 4B command.

        public bool Optional { get { return true; } }

        public string Name { get { return "Security Settings"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }


        [Configurable("Set Persistent Protection Bit - Enable", ConfigurationAccess.RUN, "Enables the Persistent Protection bit register operation\n " +
            "Disabling this operation can reduce overhead time if the operation is not needed.")]
        public bool Enabled { get; set; }


        /// <summary>
        /// One byte per region: 0x00 marks a region to protect and 0xFF leaves it alone. It is
        /// rebuilt on each Validate call.
        /// </summary>
        [Configurable("Set Persistent Protection Bit", ConfigurationAccess.READ_ONLY, "Persistent Protection Bit Array", ConfigurationPresentation.SPECIAL)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Comma-separated region indexes and inclusive ranges, in ascending order, for example
        /// "0-3,10". Whitespace is removed before parsing.
        /// </summary>
        [Configurable("Set Persistent Protection Bits (PPB)", ConfigurationAccess.RW,
          "Enter the indexes of the Persistent Protection Bit registers to be set to 0x00(Protected)\n" +
          "See Notes for more info...", ConfigurationPresentation.REGULAR)]
        [DependentConfigurableAttribute("Set Persistent Protection Bit - Enable", Condition.EQUAL_TO, true)]
        public string PersistentProtectionBits { get; set; }

        public AlgoS25FL127SPpbSettings(IAlgoFpgaV04 api, AlgoS25FL127SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            _numberOfPpbRegisters = 0;
        }
        public void Run()
        {
            // Counted from the current SectorSetup, which the register setup operations rewrite
            // from the device registers.
            _numberOfPpbRegisters = PpbRegistersCount();
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // Programming is followed by a full readback, so a region whose PPB byte does
                    // not match Regions afterwards throws.
                    ProgramPersistentProtectionBits();
                    VerifyPersistentProtectionBits();
                    break;

                case JobOperation.Verify:
                    VerifyPersistentProtectionBits();
                    break;

                case JobOperation.Read:
                    ReadSectorProtection();
                    break;
            }
        }

        /// <summary>
        /// Logs the current runs first, then reads each region's PPB at its address and throws on
        /// the first byte that differs from Regions. Regions must therefore hold at least
        /// _numberOfPpbRegisters entries.
        /// </summary>
        private void VerifyPersistentProtectionBits()
        {
            ReadSectorProtection();
            for (int i = 0; i < _numberOfPpbRegisters; i++)
            {
                long address = GetAddressFromRegionIndex(i);
                SQspiCommandParameters parms = new SQspiCommandParameters("Read PPB", _readPpbCommand, 1, 1, 1, 4, 0, 8);
                _api.ReadDataFifo(parms, (uint)address, 1, 1, out byte[] dataOut);
                if (dataOut[0] != Regions[i])
                {
                    throw new ViperException(ErrorCodes.FlashReadbackCompareError, string.Format
                        ("Verify Persistent Protection Bits Error: PPB Region Index {0} - Address 0x{1:X4} - Expected:0x{2:X2} - Actual:0x{3:X2} ", i, address, Regions[i], dataOut[0]));
                }
            }
        }

        /// <summary>
        /// Bottom hybrid: regions 0-15 sit 4 KB apart from address 0, and from region 16 on the
        /// address steps by SectorSize from (index - 15); for example, region 3 is at 12288 and
        /// region 17 at 2 × SectorSize. Top hybrid with 271 regions: regions 0-254 step by
        /// SectorSize, and 255-270 sit 4 KB apart starting at 255 × SectorSize, so region 256 is at
        /// 255 × SectorSize + 4096. Uniform: index × SectorSize. SectorSize cast to int is used as
        /// the byte stride.
        /// </summary>
        private long GetAddressFromRegionIndex(int regionIndex)
        {
            if (_parms.SectorSetup == S25XSectorStructureType.BottomHybridConfiguration)
            {
                if (regionIndex < 16)
                {
                    return regionIndex * 4096;
                }
                else
                {
                    return (regionIndex - 15) * (int)_parms.SectorSize;
                }
            }
            else if (_parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration)
            {
                if (regionIndex < _numberOfPpbRegisters - (16))
                {
                    return (regionIndex) * (int)_parms.SectorSize;
                }
                else
                {
                    return ((regionIndex) - (_numberOfPpbRegisters - (16))) * 4096 + ((_numberOfPpbRegisters - (16))) * (int)_parms.SectorSize;
                }
            }
            else
            {
                return (regionIndex) * (int)_parms.SectorSize;
            }
        }
        /// <summary>
        /// Reads region 0 at address 0, then walks regions 1 onward, grouping adjacent regions with
        /// equal PPB bytes into runs. A run is logged each time the value changes, and the last
        /// region closes the final run. For example, bytes FF,FF,00,00 log "0 - 1 == 0xFF" at
        /// region 2, then "2 - 3 == 0x00 - Protected" at region 3.
        /// </summary>
        private void ReadSectorProtection()
        {
            // The same command parameters serve every region; only the address passed to
            // ReadDataFifo changes.
            SQspiCommandParameters parms = new SQspiCommandParameters("Read PPB", _readPpbCommand, 1, 1, 1, 4, 0, 8);
            _api.ReadDataFifo(parms, 0, 1, 1, out byte[] dataOut);
            byte ppbValue = dataOut[0];
            int firstRegion = 0;
            for (int i = 1; i < _numberOfPpbRegisters; i++)
            {
                long ppbAddress = GetAddressFromRegionIndex(i);
                _api.ReadDataFifo(parms, (uint)ppbAddress, 1, 1, out byte[] data);
                if (i == _numberOfPpbRegisters - 1)
                {
                    if (data[0] == ppbValue)
                    {
                        Logger.Info($"Persistent Protection Registers {firstRegion} - {i} == {FormatPpbValue(ppbValue)}");
                    }
                    else
                    {
                        // The last region differs from the open run, so the run and the single
                        // last region are logged as separate lines.
                        Logger.Info($"Persistent Protection Registers {firstRegion} - {i - 1} == {FormatPpbValue(ppbValue)}");
                        Logger.Info($"Persistent Protection Registers {i} - {i} == {FormatPpbValue(data[0])}");
                    }
                }
                else
                {
                    if (data[0] != ppbValue)
                    {
                        Logger.Info($"Persistent Protection Registers {firstRegion} - {i - 1} == {FormatPpbValue(ppbValue)}");
                        ppbValue = data[0];
                        firstRegion = i;
                    }
                }
            }
        }
        /// <summary>
        /// 0x00 is the protected state and gets a label; any other byte prints as plain two-digit
        /// hex.
        /// </summary>
        private string FormatPpbValue(byte ppbValue)
        {
            if (ppbValue == 0)
            {
                return "0x00 - Protected";
            }
            return string.Format("0x{0:X2}", ppbValue);
        }
        /// <summary>
        /// Sends the set command only for regions marked 0x00 in Regions, each at its region
        /// address; regions marked 0xFF get no command. The first failed write throws, with the
        /// writes for earlier regions already sent.
        /// </summary>
        private void ProgramPersistentProtectionBits()
        {
            for (int i = 0; i < Regions.Length; i++)
            {
                if (Regions[i] == 0)
                {
                    uint address = (uint)GetAddressFromRegionIndex(i);
                    var parms = new SQspiCommandParameters("Set Persistent Protection Bit", 0xE3, 1, 1, 0, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                    var resp = _api.WriteCmdFifoData(parms, address);
                    if (resp.Fail)
                    {
                        throw new ViperException(ErrorCodes.Fail, string.Format
                            (" Failed to write PPB Register At Address {0:X2}- Status:0x{1:X8} - {2}  ", address, resp.ResponseValue, resp.ResponseString));
                    }
                }
            }
        }

        /// <summary>
        /// Hybrid layouts give 271 regions, and any other SectorSetup gives 64.
        /// </summary>
        private uint PpbRegistersCount()
        {
            uint numberPpb;
            if (_parms.SectorSetup == S25XSectorStructureType.BottomHybridConfiguration || _parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration)
            {
                numberPpb = 271;

            }
            else
            {
                numberPpb = 64;
            }
            return numberPpb;
        }

        /// <summary>
        /// Returns true after the first problem found, with exactly one error added, and false once
        /// Regions is fully built. Every call starts from all 0xFF, so only the indexes in the
        /// current text end up as 0x00.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // The count here comes from the requested Status Register 2 byte, because validation
            // reads nothing from the device.
            _numberOfPpbRegisters = ((_parms.Ref.StatusReg2 & 0x80) == 0x80) ? 64 : 271;
            try
            {
                // Regex.Replace throws ArgumentNullException on null input. That case is treated
                // as an empty list, which protects no region.
                PersistentProtectionBits = Regex.Replace(PersistentProtectionBits, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                PersistentProtectionBits = "";
            }
            Regions = new byte[_numberOfPpbRegisters];
            for (int i = 0; i < Regions.Length; i++)
            {
                Regions[i] = 0xFF;
            }
            if (!PersistentProtectionBits.Equals(String.Empty))
            {
                // Only digits, commas and hyphens pass this check, and the first other character
                // found is quoted in the error.
                Regex notNumberOrRange = new Regex("[^0-9,-]");
                if (notNumberOrRange.IsMatch(PersistentProtectionBits))
                {
                    errors.Add(new DriverValidationError(ValidationCategory.Error, $"Invalid Character \"{notNumberOrRange.Match(PersistentProtectionBits)}\" in PPB enabled Regions Definition: {PersistentProtectionBits} "));
                    return true;
                }
                Regex rangeRegex = new Regex(@"^[0-9]+-[0-9]+$");
                Regex numRegex = new Regex(@"^[0-9]+$");
                // Empty entries, as in "1,,2" or a trailing comma, match neither pattern below and
                // fall through to the invalid-definition error.
                string[] enabledRegions = PersistentProtectionBits.Split(',');
                // Highest index used so far. The first entry is exempt from the ascending check,
                // which lets a first entry of 0 pass even though this starts at 0.
                int previousHighestIndex = 0;
                for (int i = 0; i < enabledRegions.Length; i++)
                {
                    string enabledRegion = enabledRegions[i];
                    if (rangeRegex.IsMatch(enabledRegion))
                    {
                        string[] bounds = enabledRegion.Split('-');
                        // TryParse can still fail on a digit string too large for int, even after
                        // the pattern matched.
                        if (!int.TryParse(bounds[0], out int lowerBound))
                        {
                            errors.Add(new DriverValidationError(ValidationCategory.Error, $"Error parsing lower PPB region range index. PPB range: {enabledRegion}"));
                            return true;
                        }
                        if (!int.TryParse(bounds[1], out int higherBound))
                        {
                            errors.Add(new DriverValidationError(ValidationCategory.Error, $"Error parsing upper PPB region range index. PPB range: {enabledRegion}"));
                            return true;
                        }
                        // Only the upper bound needs the count check, because the next check stops
                        // the lower bound from exceeding it.
                        if (higherBound >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(ValidationCategory.Error, $"PPB region index cannot be higher than highest PPB region index. PPB range: {enabledRegion} highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }
                        if (lowerBound > higherBound)
                        {
                            errors.Add(new DriverValidationError(ValidationCategory.Error, $"Lower PPB region index cannot be higher than upper PPB region index when defining a PPB region range. PPB region range: {enabledRegion}"));
                            return true;
                        }
                        // Each range must start above the previous entry's highest index.
                        // "0-3,4-6" passes, while "0-3,3-5" fails.
                        if (lowerBound <= previousHighestIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError(ValidationCategory.Error, $"PPB region ranges must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {enabledRegion}"));
                            return true;
                        }
                        previousHighestIndex = higherBound;
                        // Marks every index in the inclusive range, bounds included, as protected.
                        for (int j = lowerBound; j <= higherBound; j++)
                        {
                            Regions[j] = 0x00;
                        }
                    }
                    else if (numRegex.IsMatch(enabledRegion))
                    {
                        if (!int.TryParse(enabledRegion, out int regionIndex))
                        {
                            errors.Add(new DriverValidationError(ValidationCategory.Error, $"Error parsing PPB region index. PPB region index: {enabledRegion}"));
                            return true;
                        }
                        if (regionIndex >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(ValidationCategory.Error, $"PPB region index cannot be higher than highest PPB region index. PPB region index: {enabledRegion} highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }
                        // The same ascending rule applies to single indexes: "5,2" fails at 2, and
                        // "3,3" fails as a duplicate.
                        if (regionIndex <= previousHighestIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError(ValidationCategory.Error, $"PPB region indexes must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {enabledRegion}"));
                            return true;
                        }
                        previousHighestIndex = regionIndex;
                        Regions[regionIndex] = 0x00;
                    }
                    else
                    {
                        // Covers leftovers such as "-3", "3-" and "1-2-3", which use only allowed
                        // characters but match neither pattern.
                        errors.Add(new DriverValidationError(ValidationCategory.Error, $"Invalid PPB region range definition \"{enabledRegion}\" in PPB region range Definition: {PersistentProtectionBits} "));
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Reports no test errors. The data and string accessors below all return null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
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
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
