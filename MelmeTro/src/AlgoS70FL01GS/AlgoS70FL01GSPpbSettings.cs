/*
 * Turns a user-typed list of persistent protection bit (PPB) register indexes into one byte per
 * register, then programs, verifies or reports those registers on one die. Validate must run
 * before Run. It works out the register count from the die's sector layout, fills Regions with
 * 0xFF, marks each listed index 0x00 and reports the first format or range error it finds. Run
 * takes the die's sector settings, recomputes the same count and branches on the job operation.
 * Every device access goes through GetAddressFromRegionIndex, which maps a register index to a
 * byte address for uniform, bottom-hybrid or top-hybrid layouts.
 */
using AlgoApi;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using DataIO.Logger;

namespace MelmeTro.AlgoS70FL01GS
{
    /// <summary>
    /// Each instance works on one die. As an IRun step it reports that it is optional, that it
    /// changes the device and that it need not run serially.
    /// </summary>
    [Serializable]
    public class AlgoS70FL01GSPpbSettings : IRun
    {
        /// <summary>
        /// Register count for the die's current sector layout. Validate sets it and Run sets it
        /// again. The top-hybrid branch of GetAddressFromRegionIndex reads it, so it must be set
        /// before any address is computed.
        /// </summary>
        private long _numberOfPpbRegisters;

        private IAlgoFpgaV04 _api;
        private DieIndex _dieIndex;
        private AlgoS70FL01GSAlgorithmSettings _parms;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional { get { return true; } }

        public string Name { get; set; }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }


        #region Configurable

        /// <summary>
        ///     Enable CPPbDr Register Writes
        /// </summary>
        [Configurable("Set Persistent Protection Bit - Enable",
                        ConfigurationAccess.WriteEnable,
                        "Enables the Persistent Protection bit register operation\n Disabling this operation can reduce overhead time if the operation is not needed.")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Only Validate fills this, with one byte per PPB register. Program writes only the 0x00
        /// entries, and Verify expects the device to match every entry, the 0xFF ones included.
        /// </summary>
        [Configurable("Set Persistent Protection Bit",
        ConfigurationAccess.ReadOnly,
        "Persistent Protection Bit Array",
        ConfigurationPresentation.HiddenFromUser)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Takes comma-separated indexes or inclusive ranges, for example "0-3,5,7-9". Validate
        /// strips the whitespace and writes the stripped text back into this property.
        /// </summary>
        [Configurable("Set Persistent Protection Bits (PPB)",
                            ConfigurationAccess.Write,
                            "Enter the indexes of the Persistent Protection Bit registers to be set to 0x00(Protected)\n" +
                                        "See Notes for more info...",
                            ConfigurationPresentation.Normal)]
        [DependentConfigurable("Set Persistent Protection Bit - Enable")]
        public string PersistentProtectionBits { get; set; }


        #endregion Configurable


        /// <summary>
        /// The register count starts at zero and means something only once Validate or Run has
        /// computed it from parms. The step name carries the numeric die index.
        /// </summary>
        public AlgoS70FL01GSPpbSettings(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parms, DieIndex dieIndex)

        {
            _api = api;
            _parms = parms;
            _numberOfPpbRegisters = 0;
            _dieIndex = dieIndex;

            Name = "Die " + (uint)dieIndex + ": Security Settings";
            
        }


        public void Run()
        {
            // Passes true only for die 1, so die 0 uses the first chip select and every later
            // command in this run goes to the chosen die.
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);

            S25XSectorStructureType sectorSetup = (_dieIndex == DieIndex.DIE_INDEX0) ? _parms.SectorSetupDie0 : _parms.SectorSetupDie1;
            S25XSectorSize sectorSize = (_dieIndex == DieIndex.DIE_INDEX0) ? _parms.SectorSizeDie0 : _parms.SectorSizeDie1;

            // Recomputed from the same inputs Validate used. Regions was sized from that earlier
            // count, so the die's settings must not change between Validate and Run, or the verify
            // loop and Regions' length will disagree.
            _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPagePerDie, sectorSetup, sectorSize);

            // Program is always followed by a full verify. Any operation other than Program,
            // Verify or Read leaves the PPB registers untouched.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    ProgramPersistentProtectionBits(sectorSetup, sectorSize);
                    VerifyPersistentProtectionBits(sectorSetup, sectorSize);
                    break;
                case JobOperation.Verify:
                    VerifyPersistentProtectionBits(sectorSetup, sectorSize);
                    break;
                case JobOperation.Read:
                    ReadSectorProtection(sectorSetup, sectorSize);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads every PPB register one byte at a time and throws VerifyOtpFail at the first index
        /// whose value differs from Regions. Unlisted registers must therefore read back 0xFF and
        /// listed ones 0x00.
        /// </summary>
        private void VerifyPersistentProtectionBits(S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            for (int regionIndex = 0; regionIndex < _numberOfPpbRegisters; regionIndex++)
            {
                long address = GetAddressFromRegionIndex(regionIndex, sectorSetup, sectorSize);

                // The command object is rebuilt on each pass; only the address changes between
                // reads.
                SQspiCommandParameters readPpbCmd = new SQspiCommandParameters("Read PPB", _readPpbCommand, 1, 1, 1, 4, 0, 8);

                _api.ReadDataFifo(readPpbCmd, (uint)address, 1, 1, out var data);

                if (data[0] != Regions[regionIndex])
                {
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.VerifyOtpFail,
                       $"Die {(uint)_dieIndex}: Verify Persistent Protection Bits Error: " +
                        $"PPB Region Index {regionIndex} - Address 0x{address:X4} - Expected:0x{Regions[regionIndex]:X2} - Actual:0x{data[0]:X2} ");
                }
            }
        }

        /// <summary>
        /// Maps a PPB register index to the device byte address sent with each PPB command. With N
        /// = size / sectorSize large sectors, a hybrid layout has N + 30 registers: 32 for 4 KB
        /// sectors and N - 2 for large sectors.
        /// </summary>
        private long GetAddressFromRegionIndex(int regionIndex, S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
                // For bottom hybrid, indexes 0-31 are 4 KB sectors from address 0, and index 32
                // resumes at large sector 2. So index 32 gives 2 × sectorSize and the last index,
                // N + 29, gives (N - 1) × sectorSize.
                if (sectorSetup == S25XSectorStructureType.BottomHybridConfiguration)
                {
                    //Region [0-31] size 4kb (4k*32 = 128kb)
                    if (regionIndex < 32)
                    {
                        return regionIndex * 4096;
                    }
                    else
                    {
                        return (regionIndex - 30) * (uint)sectorSize;
                    }
                }
                else if (sectorSetup == S25XSectorStructureType.TopHybridConfiguration)
                {
                    //The first x registers are for 256kb sectors (x= # of registers -32 for 4kb sectors)
                    if (regionIndex <= (_numberOfPpbRegisters - 33))
                    {
                        // For top hybrid, the first N - 2 indexes (0 through count - 33) are large
                        // sectors from address 0.
                        return regionIndex * (uint)sectorSize;
                    }
                    else
                    {
                        // The last 32 indexes are 4 KB sectors placed after the large ones.
                        // Example with N = 128, so count 158: index 126 gives 126 × sectorSize and
                        // index 157 gives 31 × 4096 + 126 × sectorSize.
                        return ((regionIndex - (_numberOfPpbRegisters - 32)) * 4096 +
                            (_numberOfPpbRegisters - 32) * (uint)sectorSize);
                    }
                }
                else
                {
                    // Uniform and any other layout value get one register per large sector.
                    return regionIndex * (uint)sectorSize;
                }
        }

        /// <summary>
        /// Reads each PPB register in index order and logs runs of equal values as ranges instead
        /// of one line per register. With a count of 0 or 1 the loop does not run and nothing is
        /// logged. Example: values FF FF 00 00 FF log 0-1, then 2-3 as protected, then 4-4.
        /// </summary>
        private void ReadSectorProtection(S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            SQspiCommandParameters readPpbCmd = new SQspiCommandParameters("Read PPB", _readPpbCommand, 1, 1, 1, 4, 0, 8);

            _api.ReadDataFifo(readPpbCmd, (uint)GetAddressFromRegionIndex(0, sectorSetup, sectorSize), 1, 1, out var data);

            byte prevValue = data[0];

            // Start index of the run whose value is prevValue.
            int lowerPpbIndex = 0;

            

            //Log the first and last PPB register values if there is only one PPB region. Else log the rest PPB register value ranges
            for (int i = 1; i < _numberOfPpbRegisters; i++)
            {
                _api.ReadDataFifo(readPpbCmd, (uint)GetAddressFromRegionIndex(i, sectorSetup, sectorSize), 1, 1, out data);

                // The open run is closed here on the last index, since no later change will log
                // it; a differing last value gets its own single-index line.
                if (i == _numberOfPpbRegisters - 1)
                {
                    if (data[0] == prevValue)
                    {
                        Logger.Info($"Die {(uint)_dieIndex}: Persistent Protection Registers {lowerPpbIndex} - {i} == {FormatPpbValue(prevValue)}");
                    }
                    else
                    {
                        Logger.Info($"Die {(uint)_dieIndex}: Persistent Protection Registers {lowerPpbIndex} - {i - 1} == {FormatPpbValue(prevValue)}");
                        Logger.Info($"Die {(uint)_dieIndex}: Persistent Protection Registers {i} - {i} == {FormatPpbValue(data[0])}");
                    }
                }
                else
                {
                    //Log region ranges except the last region index
                    if (data[0] != prevValue)
                    {
                        Logger.Info($"Die {(uint)_dieIndex}: Persistent Protection Registers {lowerPpbIndex} - {i - 1} == {FormatPpbValue(prevValue)}");
                        prevValue = data[0];
                        lowerPpbIndex = i;
                    }
                }
            }

        }

        /// <summary>
        /// Only 0x00 is labelled protected; any other byte prints as plain hex.
        /// </summary>
        private string FormatPpbValue(byte ppbValue)
        {
            return ppbValue == 0x00 ? "0x00 - Protected" : $"0x{ppbValue:X2}";
        }

        /// <summary>
        /// Sends the set-PPB command built below, with no data bytes, for each Regions entry equal
        /// to 0x00. It sends nothing for 0xFF entries.
        /// </summary>
        private void ProgramPersistentProtectionBits(S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            // Iterates Regions, so Validate must have run on this instance first.
            for (int i = 0; i < Regions.Length; i++)
            {
                if (Regions[i] == 0x00)
                {
                    uint address = (uint)GetAddressFromRegionIndex(i, sectorSetup, sectorSize);

                    SQspiCommandParameters writePpbCommand = new SQspiCommandParameters(
                        "Set Persistent Protection Bit",
                        0xE3,
                        1,
                        1,
                        0,
                        4,
                        0,
                        0,
                        5, 6,
                        252, 0 , 255);

                    // Throws ProgramOtpFail on the first failed write; registers earlier in the
                    // array stay written.
                    spiApiResponse rsp = _api.WriteCmdFifoData(writePpbCommand, address, new byte[0], true, true);

                    if (rsp.Fail)
                    {
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ProgramOtpFail,
                            $"Die {(uint)_dieIndex}: Failed to write PPB Register At Address {address:X2}- Status:0x{rsp.ResponseValue:X8} - {rsp.ResponseString}  ");
                    }
                }
            }
        }
        /// <summary>
        /// Number of PPB registers for one die; integer division drops any partial sector. Example:
        /// if sizeInBytes / sectorSize is 256, a uniform layout gives 256 and either hybrid gives
        /// 286. The 30 extra are the 32 4 KB-sector registers less the 2 large-sector registers
        /// that the address mapping leaves out.
        /// </summary>
        public static long PpbRegistersCount(long sizeInBytes, S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            //If Uniform, return the number of the selected sector sizes

            if (sectorSetup == S25XSectorStructureType.UniformSectors)
            {
                return (sizeInBytes / (uint)sectorSize);
            }

            //Else return the total number of PPB registers for the device, including the extra registers for the 4kb sectors
            return ((sizeInBytes / (uint)sectorSize) + 30);

        }

        /// <summary>
        /// Command byte sent by both the verify path and the read-and-log path.
        /// </summary>
        private byte _readPpbCommand = 0xE2;

        /// <summary>
        /// Returns true after adding one FatalError for the first problem it finds, and false when
        /// the string is empty or fully parsed. Each call recomputes the count and rebuilds Regions
        /// from scratch, and it parses the string whether or not Enabled is set.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPagePerDie,
                (_dieIndex == DieIndex.DIE_INDEX0) ? _parms.SectorSetupDie0 : _parms.SectorSetupDie1,
                (_dieIndex == DieIndex.DIE_INDEX0) ? _parms.SectorSizeDie0 : _parms.SectorSizeDie1);

            // A null string makes Regex.Replace throw ArgumentNullException, which is treated as
            // no indexes given.
            try
            {
                //RemoveWhiteSpace from string
                PersistentProtectionBits = Regex.Replace(PersistentProtectionBits, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                // No persistent protection bit regions defined
                PersistentProtectionBits = "";
            }

            // Sized to the count just computed. A count of 0 gives an empty array, and any listed
            // index then fails the upper-bound check.
            Regions = new byte[_numberOfPpbRegisters];

            for (int i = 0; i < Regions.Length; i++)
            {
                // 0xFF - Region is not protected, 0x00 - Region is protected
                Regions[i] = 0xFF;
            }

            //If there is a Persistent Protection Bits or Persistent Protection Bits-Block definition string make sure they have the correct format
            if (PersistentProtectionBits.Equals(string.Empty) == false)
            {
                // Only digits, commas and hyphens pass this check; the first offending character
                // is quoted in the error.
                Regex invalidChar = new Regex(@"[^0-9,-]");

                if (invalidChar.IsMatch(PersistentProtectionBits))
                {
                    errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError, $"Die {(uint)_dieIndex}: " +
                        $"Invalid Character \"{invalidChar.Match(PersistentProtectionBits)}\"" +
                        $" in PPB enabled Regions Definition: {PersistentProtectionBits} "));

                    return true;
                }

                Regex rangeSelectionRegEx = new Regex(@"^[0-9]+-[0-9]+$");
                Regex rangePositionSelectionRegEx = new Regex(@"^[0-9]+$");

                // Each token must be a single index or an inclusive lower-upper range. An empty
                // token from a doubled or trailing comma matches neither form and is reported as
                // an invalid definition.
                string[] regions = PersistentProtectionBits.Split(',');

                // Highest index accepted so far. The ordering checks skip the first token, so it
                // may start at 0, and every later token must start above this value: "0-3,5"
                // passes, but "0-3,3" and "5,2" fail.
                int prevUpper = 0;

                for (var i = 0; i < regions.Length; i++)
                {
                    var region = regions[i];

                    if (rangeSelectionRegEx.IsMatch(region))
                    {
                        var upperLowerRange = region.Split('-');

                        // Both parts are digits only, so TryParse fails only when a number is too
                        // large for int.
                        if (!int.TryParse(upperLowerRange[0], out int lower))
                        {
                            errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                                $"Die {(uint)_dieIndex}: Error parsing lower PPB region range index. PPB range: {region}"));

                            return true;
                        }

                        if (!int.TryParse(upperLowerRange[1], out int upper))
                        {
                            errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                                $"Die {(uint)_dieIndex}: Error parsing upper PPB region range index. PPB range: {region}"));

                            return true;
                        }

                        // Checking upper against the count and lower against upper keeps every
                        // index written below inside Regions.
                        if (upper >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                                $"Die {(uint)_dieIndex}: PPB region index cannot be higher than highest PPB region index. " +
                                $"PPB range: {region} highest PPB region index {_numberOfPpbRegisters - 1}"));

                            return true;
                        }

                        if (lower > upper)
                        {
                            errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                                $"Die {(uint)_dieIndex}: Lower PPB region index cannot be higher than upper PPB region index when defining a PPB region range. " +
                                $"PPB region range: {region}"));

                            return true;
                        }

                        if (lower <= prevUpper && i != 0)
                        {
                            errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                                $"Die {(uint)_dieIndex}: PPB region ranges must be defined in ascending order and " +
                                $"contain no duplicate or overlapping PPB region ranges. PPB range: {region}"));

                            return true;
                        }

                        prevUpper = upper;

                        for (var j = lower; j <= upper; j++)
                        {
                            Regions[j] = 0x00;
                        }
                    }
                    else if (rangePositionSelectionRegEx.IsMatch(region))
                    {
                        // As with ranges, parsing fails only on int overflow.
                        if (!int.TryParse(region, out int position))
                        {
                            errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                                $"Die {(uint)_dieIndex}: Error parsing PPB region index. PPB region index: {region}"));

                            return true;
                        }

                        if (position >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                                $"Die {(uint)_dieIndex}: PPB region index cannot be higher than highest PPB region index. " +
                                $"PPB region index: {region} highest PPB region index {_numberOfPpbRegisters - 1}"));

                            return true;
                        }


                        if (position <= prevUpper && i != 0)
                        {
                            errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                                $"Die {(uint)_dieIndex}: PPB region indexes must be defined in ascending order and " +
                                $"contain no duplicate or overlapping PPB region ranges. PPB range: {region}"));

                            return true;
                        }

                        prevUpper = position;

                        Regions[position] = 0x00;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(DriverValidationError.Severity.FatalError,
                           $"Die {(uint)_dieIndex}: Invalid PPB region range definition \"{region}\"" +
                           $" in PPB region range Definition: {PersistentProtectionBits} "));

                        return true;
                    }
                }
            }

            return false;

        }

        /// <summary>
        /// Offline dry-run check that does nothing and reports no error.
        /// </summary>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            //test to run in dry run mode (offline)
            return false;
        }

        /// <summary>
        /// The data and message members of IRun are unused by this step and return null.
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
