/*
 * Turns a user-entered list of Persistent Protection Bit (PPB) register indexes into a
 * per-register byte array, then programs, verifies or logs those registers on the device according
 * to the job type. Validate must run first: it computes the register count from page size, page
 * count and sector layout, and fills Regions with 0xFF, or 0x00 for each listed index. Run
 * recomputes the count and walks the registers by index. GetAddressFromRegionIndex maps each index
 * to a device address, and GetCommandByteArray packs that address behind an opcode for each read.
 * Programming writes only the 0x00 entries, and verification compares every register against
 * Regions.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using MelmeTro.AlgoS25FL512S;
using ViperExceptions;

namespace MelmeTro.AlgoS25FS127S
{
    [Serializable]
    public class AlgoS25FL127SPpbSettings : IRun, IOperation
    {
        #region Private Members

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger(); 

        /// <summary>
        /// Opcode sent ahead of a 4-byte address to read one PPB register byte, used by verify and
        /// by both logging reads.
        /// </summary>
        private byte _readPpbCommand = 0xE2;
        /// <summary>
        /// Register count for the current geometry, written by Validate and Run; top-hybrid address
        /// mapping depends on it, so it must be set before any address is computed.
        /// </summary>
        private long _numberOfPpbRegisters = 0x00;

        private IAlgoApi _api;

        private AlgoS25FL512SAlgorithmSettings _parms;

        #endregion Private Members

        #region Configurable

        [Configurable("Set Persistent Protection Bit - Enable", ConfigurationAccess.Confidential, "Enables the Persistent Protection bit register operation" + "\n " +
         "Disabling this operation can reduce overhead time if the operation is not needed.")]
        public bool Enabled { get; set; }
       
        /// <summary>
        /// Filled by Validate with one byte per register (0x00 to protect, 0xFF to leave alone);
        /// Program and Verify index into it, so it is null until Validate has run.
        /// </summary>
        [Configurable("Set Persistent Protection Bit", ConfigurationAccess.Confidential, "Persistent Protection Bit Array", ConfigurationPresentation.Hidden)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Comma-separated single indexes and inclusive ranges, e.g. "0-3,7,10-12", parsed by
        /// Validate into Regions.
        /// </summary>
        [Configurable("Set Persistent Protection Bits (PPB)", ConfigurationAccess.Intermediate, "Enter the indexes of the Persistent Protection Bit registers to be set to 0x00(Protected)\n" +
                "See Notes for more info...", ConfigurationPresentation.Visible)]
        public string PersistentProtectionBits { get; set; }

        #endregion

        #region Properties
        public bool Optional => true;

        public string Name => "Security Settings";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        #endregion Properties
        
        #region Constructors

        public AlgoS25FL127SPpbSettings(IAlgoApi api, AlgoS25FL512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            _numberOfPpbRegisters = 0x00;
        }
        #endregion Constructors

        #region Functions

        /// <summary>
        /// Only Program, Verify and Read jobs touch the device; any other JobOperation matches no
        /// case and does nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        // The register count depends on the device size and sector layout. It is
                        // computed again for each job, so Run does not depend on Validate's count
                        // for Read.
                        _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
                        ProgramPersistentProtectionBits();
                        // Programming is followed by a full read-back, so a register that failed
                        // to change is reported in the same job.
                        VerifyPersistentProtectionBits();
                        break;
                    }
                case JobOperation.Verify:
                    {
                        _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
                        VerifyPersistentProtectionBits();
                        break;
                    }
                case JobOperation.Read:
                    {
                        _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
                        ReadSectorProtection();
                        break;
                    }
            }
        }

        /// <summary>
        /// Logs the current state, then rereads every register and throws PvrValidationFail at the
        /// first index whose byte differs from Regions, so unlisted registers must read 0xFF as
        /// well.
        /// </summary>
        private void VerifyPersistentProtectionBits()
        {
            ReadSectorProtection();

            for (int regionIndex = 0; regionIndex < _numberOfPpbRegisters; regionIndex++)
            {
                long addr = GetAddressFromRegionIndex(regionIndex);

                apiResponseDetails details = _api.ReadSpecialMemory(GetCommandByteArray(_readPpbCommand, (uint)addr), 1, 10, 8, 1);

                if (details.ResponseData[0] != Regions[regionIndex])
                    throw new ViperException( ErrorCodes.PvrValidationFail,
                        $"Verify Persistent Protection Bits Error: PPB Region Index {regionIndex} - Address 0x{addr:X4} - Expected:0x{Regions[regionIndex]:X2} - Actual:0x{details.ResponseData[0]:X2} ");
            }
        }

        /// <summary>
        /// Calculates the address in memory given a region index.
        /// </summary>
        /// <param name="regionIndex">The index of the user defined region to test.</param>
        /// <returns>The address associated with the given region index.</returns>
        private long GetAddressFromRegionIndex(int regionIndex)
        {
            // Bottom hybrid: indexes 0-15 are 0x1000-byte sectors from address 0, and later
            // indexes step by SectorSize; with SectorSize 0x10000, index 15 is 0xF000 and index 16
            // is (16-15)*0x10000 = 0x10000.
            if (_parms.SectorSetup == S25XSectorStructureType.BottomHybridConfiguration)
            {
                if (regionIndex < 16)
                    return regionIndex * 0x1000;

                return (regionIndex - 15) * (int)_parms.SectorSize;
            }
            // Top hybrid: the first count-16 indexes step by SectorSize, and the last 16 are
            // 0x1000 apart after them; with 271 registers and SectorSize 0x10000, index 254 is
            // 0xFE0000 and index 256 is 1*0x1000 + 255*0x10000 = 0xFF1000.
            if (_parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration)
            {
                if (regionIndex < (_numberOfPpbRegisters - 16))
                    return regionIndex * (int)_parms.SectorSize;
                
                return (regionIndex - (_numberOfPpbRegisters - 16)) * 0x1000 + ((_numberOfPpbRegisters - 16) * (int)_parms.SectorSize);
            }
            // Uniform sectors: index times SectorSize.
            return regionIndex * (int)_parms.SectorSize;
        }

        /// <summary>
        /// Returns five bytes, the command followed by the four address bytes taken from the
        /// highest-addressed byte of the BitConverter array down to the lowest.
        /// </summary>
        private byte[] GetCommandByteArray(byte command, uint address)
        {
            //take the first byte of the address...
            byte[] tempArr = { command, 0x00, 0x00, 0x00, 0x00 };
            byte[] addrBytes = BitConverter.GetBytes(address);

            //expects 2nd to last bytes for 32bit
            for (int x = 1; x < tempArr.Length; x++)
            {
                // On a little-endian host, address 0x00012000 gives addrBytes {00,20,01,00}, so
                // the result is {command,00,01,20,00}, most significant byte first.
                tempArr[x] = addrBytes[(addrBytes.Length - x)];
            }
            return tempArr;
        }
        
        /// <summary>
        /// Reads every register once and logs runs of equal values as index ranges instead of one
        /// line per register; with a single register the loop never runs and nothing is logged.
        /// </summary>
        private void ReadSectorProtection()
        {              
            apiResponseDetails details;
            details = _api.ReadSpecialMemory(GetCommandByteArray(_readPpbCommand, (uint)GetAddressFromRegionIndex(0)), 1, 10, 0, 1);

            byte currentPpb = details.ResponseData[0];
            int startPpbRegionIndex = 0;

            // Trace for values 00,00,FF,FF: index 2 differs, so "0 - 1 == 0x00 - Protected" is
            // logged and a run starts at 2; index 3 is last and equal, so "2 - 3 == 0xFF" closes
            // it.
            for (int regionIndex = 1; regionIndex < _numberOfPpbRegisters; regionIndex++)
            {
                details = _api.ReadSpecialMemory(GetCommandByteArray(_readPpbCommand, (uint)GetAddressFromRegionIndex(regionIndex)), 1, 10, 0, 1);

                // The last index must flush the open run, and if it differs it is also logged as a
                // run of its own.
                if (regionIndex == _numberOfPpbRegisters - 1)
                {
                    if (details.ResponseData[0] == currentPpb)
                    {
                        Logger.Info($"Persistent Protection Registers {startPpbRegionIndex} - {regionIndex} == {FormatPpbValue(currentPpb)}");
                    }
                    else
                    {
                        Logger.Info($"Persistent Protection Registers {startPpbRegionIndex} - {regionIndex-1} == {FormatPpbValue(currentPpb)}");
                        Logger.Info($"Persistent Protection Registers {regionIndex} - {regionIndex} == {FormatPpbValue(details.ResponseData[0])}");
                    }
                }
                else
                {
                    if (details.ResponseData[0] != currentPpb)
                    {
                        Logger.Info($"Persistent Protection Registers {startPpbRegionIndex} - {regionIndex-1} == {FormatPpbValue(currentPpb)}");
                        currentPpb = details.ResponseData[0];
                        startPpbRegionIndex = regionIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Logs each register on its own line with its address, without grouping into runs.
        /// </summary>
        private void ReadSectorProtectionTest()
        {
            apiResponseDetails details;
            for (int regionIndex = 0; regionIndex < _numberOfPpbRegisters; regionIndex++)
            {
                var address = (uint)GetAddressFromRegionIndex(regionIndex);
                details = _api.ReadSpecialMemory(GetCommandByteArray(_readPpbCommand, address), 1, 10, 0, 1);
                Logger.Info(String.Format("Persistent Protection Registers at index {0} and address {1:X} == {2:X}", regionIndex, address, FormatPpbValue(details.ResponseData[0])));
            }
        }

        /// <summary>
        /// Marks 0x00 as protected and prints any other value as two hex digits.
        /// </summary>
        private string FormatPpbValue(byte ppbValue)
        {
            return ppbValue == 0x00 ? "0x00 - Protected" : $"0x{ppbValue:X2}";
        }


        /// <summary>
        /// Walks Regions rather than the recomputed count, writing only entries marked 0x00; 0xFF
        /// entries get no command.
        /// </summary>
        private void ProgramPersistentProtectionBits()
        {
            for (int regionIndex = 0; regionIndex < Regions.Length; regionIndex++)
            {
                if (Regions[regionIndex] == 0x00)
                {
                    var address = (uint)GetAddressFromRegionIndex(regionIndex);
                    
                    SQspiCommandParameters cmdParam = new SQspiCommandParameters("Set Persistent Protection Bit", 0xE3, 0x01, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFC, 0x00, 0xFF);
                    // A failed write throws at that index, so registers earlier in Regions have
                    // already been written when the exception surfaces.
                    spiApiResponse response = _api.WriteRegister(cmdParam, address, 4);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.ApiFpgaProgramCommandFailure,
                            $" Failed to write PPB Register At Address {address:X2}- Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                }
            }
        }

        /// <summary>
        /// Uniform layout has one register per sector; hybrid layouts add 15, e.g. 0x1000000 bytes
        /// / 0x10000 gives 256 uniform or 271 hybrid registers.
        /// </summary>
        public static long PpbRegistersCount(long sizeInBytes, S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            if (sectorSetup == S25XSectorStructureType.UniformSectors)
                return sizeInBytes / (int)sectorSize;
            return sizeInBytes / (int)sectorSize + 15;
        }
        
        /// <summary>
        /// Returns true after adding one error at the first problem found, false when the string is
        /// valid or empty.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
       
            try
            {
                // Regex.Replace throws ArgumentNullException on a null input, which is caught and
                // treated as an empty list.
                PersistentProtectionBits = Regex.Replace(PersistentProtectionBits, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                PersistentProtectionBits = "";
            }
            //If not blank make sure only numbers, comma, or hyphen...
            Regions = new byte[_numberOfPpbRegisters];
            // Default empty regions to unprotected
            for (int i = 0; i < Regions.Length; i++)
            {
                // Every register defaults to unprotected; Regions is replaced before parsing, so a
                // failed parse leaves indexes marked before the error.
                Regions[i] = 0xFF;
            }

            // An empty string leaves all registers at 0xFF, so Program writes nothing.
            if (!PersistentProtectionBits.Equals(string.Empty))
            {
                // Only digits, commas and hyphens pass; the error shows the first offending
                // character.
                var rgx = new Regex("[^0-9,-]");
                if (rgx.IsMatch(PersistentProtectionBits))
                {
                    errors.Add(new DriverValidationError(200,
                         $"Invalid Character \"{rgx.Match(PersistentProtectionBits)}\" in PPB enabled Regions Definition: {PersistentProtectionBits} "));
                    return true;
                }

                Regex hyphenRgx = new Regex(@"^[0-9]+-[0-9]+$");
                Regex numberRgx = new Regex(@"^[0-9]+$");

                // An empty item, as in "1,,2" or a trailing comma, matches neither pattern below
                // and reaches the invalid-definition error.
                string[] ppbs = PersistentProtectionBits.Split(',');

                // Highest index accepted so far; the first item is exempt from the ordering check,
                // so its starting value of 0 does not reject an item that starts at 0.
                int previousLastIndex = 0;

                for (int i = 0; i < ppbs.Length; i++)
                {
                    string testValue = ppbs[i];
                    if (hyphenRgx.IsMatch(testValue))
                    {
                        string[] startEndValues = testValue.Split('-');
                        int startValue;
                        if (!int.TryParse(startEndValues[0], out startValue))
                        {
                            errors.Add(new DriverValidationError(200,
                                $"Error parsing lower PPB region range index. PPB range: {testValue}"));
                            return true;
                        }

                        int endValue;
                        if (!int.TryParse(startEndValues[1], out endValue))
                        {
                            errors.Add(new DriverValidationError(200,
                                $"Error parsing upper PPB region range index. PPB range: {testValue}"));
                            return true;
                        }

                        // Only the upper bound is checked against the count, since startValue <=
                        // endValue is checked next.
                        if (endValue >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(200,
                                $"PPB region index cannot be higher than highest PPB region index. PPB range: {testValue} highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }

                        if (startValue > endValue)
                        {
                            errors.Add(new DriverValidationError(200,
                                $"Lower PPB region index cannot be higher than upper PPB region index when defining a PPB region range. PPB region range: {testValue}"));
                            return true;
                        }

                        // Items must rise strictly: "0-3,3-5" fails because 3 <= 3, while
                        // "0-3,4-5" passes.
                        if (startValue <= previousLastIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError(200,
                                $"PPB region ranges must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {testValue}"));
                            return true;
                        }

                        previousLastIndex = endValue;

                        // Ranges are inclusive, so "2-4" marks indexes 2, 3 and 4.
                        for (int k = startValue; k <= endValue; k++)
                        {
                            Regions[k] = 0x00; //enable
                        }
                    }
                    else if (numberRgx.IsMatch(testValue))
                    {
                        int thisValue;
                        // The pattern allows any digit count, so TryParse can still fail on a
                        // value too large for an int.
                        if (!int.TryParse(testValue, out thisValue))
                        {
                            errors.Add(new DriverValidationError(200,
                                $"Error parsing PPB region index. PPB region index: {testValue}"));
                            return true;
                        }

                        if (thisValue >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(200,
                                $"PPB region index cannot be higher than highest PPB region index. PPB region index: {testValue} highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }

                        // Same strict-ascending rule as ranges, so "5,5" or "6,2" is rejected.
                        if (thisValue <= previousLastIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError(200,
                                $"PPB region indexes must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {testValue}"));
                            return true;
                        }

                        previousLastIndex = thisValue;

                        Regions[thisValue] = 0x00; //enable
                    }
                    else
                    {
                        // Anything else, such as "3-" or "1-2-3", is reported with the whole
                        // definition.
                        errors.Add(new DriverValidationError(200,
                            $"Invalid PPB region range definition \"{testValue}\" in PPB region range Definition: {PersistentProtectionBits} "));
                        return true;
                    }
                }
            }
               return false;
        }


        /// <summary>
        /// Offers no self-test and never reports an error.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// None of these four data exchange members is used by this operation, and each returns
        /// null.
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
    #endregion Functions
    }
}
