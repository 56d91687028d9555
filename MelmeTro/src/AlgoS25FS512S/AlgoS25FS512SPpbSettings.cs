using System;
using System.Collections.ObjectModel;
using AlgoApi;
using MelmeTro.AlgoS25FS512S;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Text.RegularExpressions;
using ViperExceptions;

namespace MelmeTro.AlgoS25FS512S {
    /// <summary>
    /// PPB's Algorithm
    /// </summary>
    [Serializable]
    public class AlgoS25FS512SPpbSettings : IRun {

        /// <summary>
        /// Initializes a new <see cref="AlgoS25FS512SPpbSettings"/>.
        /// </summary>
        /// <param name="api">A reference to the driver executing this Algorithm.</param>
        /// <param name="parms">An algorithm specific value. Not currently used.</param>
        public AlgoS25FS512SPpbSettings(IAlgoApi api, AlgoS25FS512SAlgorithmSettings parms) {
            _api = api;
            _parms = parms;
            _numberOfPpbRegisters = 0;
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
        public String Name => "Security Settings";

        /// <summary>
        /// True if this is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// True if this modifies the device, false if it doesn't.
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// True if this needs to be run serially.
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// Set the sectors of Persistent Protection Bit
        /// </summary>
        /// <see cref="ConfigurationAccess.Corporate"/>
        [Configurable("Set Persistent Protection Bit", ConfigurationAccess.Corporate,
           "Persistent Protection Bit Array", ConfigurationPresentation.Hidden)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Index number for PPB region to be set.
        /// </summary>
        [Configurable("Set Persistent Protection Bits (PPB)", ConfigurationAccess.Corporate,
            "Enter the indexes of the Persistent Protection Bit registers to be set to 0x00(Protected)\nSee Notes for more info...")]
        public string PersistentProtectionBits { get; set; }

        /// <summary>
        /// This opcode reads one PPB. It is sent with the 4-byte address built by
        /// GetCommandByteArray.
        /// </summary>
        byte _readPpbCommand = 0xE2;

        /// <summary>
        /// First operation called on this IRun after validation performed
        /// </summary>
        public void Run() {
            switch (_parms.JobOperation) {
                case JobOperation.Program:
                    //S512S doesnt offer any type of register locking for the PPB
                    _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
                    ProgramPersistentProtectionBits();
                    VerifyPersistentProtectionBits();
                    break;
                case JobOperation.Verify:
                    _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
                    VerifyPersistentProtectionBits();
                    break;
                case JobOperation.Read:
					_numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
                    ReadSectorProtection();
                    break;
            }
        }

        void VerifyPersistentProtectionBits() {
            ReadSectorProtection();
            for (int i = 0; i < _numberOfPpbRegisters; i++) {
                long address = GetAddressFromRegionIndex(i);
                // Each PPB read returns one byte, which is compared against the value Validate
                // built in Regions. Regions must therefore have been filled by Validate.
                apiResponseDetails response = _api.ReadSpecialMemory(GetCommandByteArray(_readPpbCommand, (uint)address), 1, 10, 8, 1);
                if (response.ResponseData[0] != Regions[i]) throw new ViperException(ErrorCodes.VerifyFailed, $"Verify Persistent Protection Bits Error: PPB Region Index {i} - Address 0x{address:X4} - Expected:0x{Regions[i]:X2} - Actual:0x{response.ResponseData[0]:X2} ");
            }
        }



        long GetAddressFromRegionIndex(int regionIndex) {
            if (_parms.SectorSetup == S25XSectorStructureType.BottomHybridConfiguration) {
                // In bottom hybrid layout, indexes 0 to 8 are 4 KiB sectors. For example, index 3
                // gives 3 * 4096 = 12288.
                if (regionIndex < 9) {
                    return regionIndex * 4096;
                }
                // Past the small sectors, the index is shifted back by 8. For example, with 256
                // KiB sectors, index 9 gives 1 * 262144 = 262144.
                return (regionIndex - 8) * (uint)_parms.SectorSize;
            }
            if (_parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration) {
                // In top hybrid layout, the uniform sectors come first. The last 8 indexes lie in
                // the top small sectors.
                if (regionIndex <= _numberOfPpbRegisters - 9) { //if requested region if 256k
                    return regionIndex * (uint)_parms.SectorSize;
                }
                // The small sectors start 32768 bytes below the end of sector count - 9. For
                // example, with 264 registers and 262144-byte sectors, index 256 gives 0 + 255 *
                // 262144 + 229376.
                return (regionIndex - (_numberOfPpbRegisters - 8)) * 4096 + (_numberOfPpbRegisters - 9) * (uint)_parms.SectorSize + ((uint)_parms.SectorSize - 32768);
            }
            return regionIndex * (uint)_parms.SectorSize;
        }

        byte[] GetCommandByteArray(byte command, uint address) {
            // The first byte is the opcode. The four address bytes follow, most significant byte
            // first.
            byte[] retval = new byte[]  { command, 0x00, 0x00, 0x00, 0x00 };
            byte[] addr = BitConverter.GetBytes(address);
            for (int i = 1; i < retval.Length; i++) {
                // This copies the address bytes in reverse order. On a little-endian host that
                // puts them most significant first; for example, 0x00012000 becomes 00 01 20 00.
                retval[i] = addr[addr.Length - i];
            }
            return retval;
        }

        /// <summary>
        /// Reads the ranges of PPB Registers and displays them back
        /// </summary>
        void ReadSectorProtection() {
            // Equal neighbouring PPB values are grouped into ranges and logged. A run is logged
            // when the value changes, and the final run is logged at the last index.
            apiResponseDetails response = _api.ReadSpecialMemory(GetCommandByteArray(_readPpbCommand, (uint)GetAddressFromRegionIndex(0)), 1, 10, 0, 1);
            byte regionPrevValue = response.ResponseData[0];
            int regionStart = 0;

            // With only one register the loop never runs, so nothing is logged.
            for (int i = 1; i < _numberOfPpbRegisters; i++) {
                response = _api.ReadSpecialMemory(GetCommandByteArray(_readPpbCommand, (uint)GetAddressFromRegionIndex(i)), 1, 10, 0, 1);
                if (i == _numberOfPpbRegisters - 1) { //last register
                    if (response.ResponseData[0] == regionPrevValue) { //last element is same as previous element
                        Logger.Info($"Persistent Protection Registers {regionStart} - {i} == {FormatPpbValue(regionPrevValue)}");
                        continue;
                    }
                    //last element is different than regionPrev
                    Logger.Info($"Persistent Protection Registers {regionStart} - {i - 1} == {FormatPpbValue(regionPrevValue)}");
                    Logger.Info($"Persistent Protection Registers {i} - {i} == {FormatPpbValue(response.ResponseData[0])}");
                    continue;
                }
                if (response.ResponseData[0] != regionPrevValue) { //normal case print the region at i
                    Logger.Info($"Persistent Protection Registers {regionStart} - {i - 1} == {FormatPpbValue(regionPrevValue)}");
                    regionPrevValue = response.ResponseData[0];
                    regionStart = i;
                }
            }
        }

        string FormatPpbValue(byte ppbValue) {
            if (ppbValue == 0) {
                return $"0x00 - Protected";
            }
            return $"0x{ppbValue:X2}";
        }

        void ProgramPersistentProtectionBits() {
            for (int i = 0; i < Regions.Length; i++) {
                // Only entries set to 0 are programmed, meaning protected. Entries left at 0xFF
                // are skipped, because programming can only clear bits.
                if (Regions[i] == 0) {
                    uint pAddress = (uint)GetAddressFromRegionIndex(i);
                    SQspiCommandParameters parms = new SQspiCommandParameters("Set Persistent Protection Bit", 0xE3, 0x1, 0x1, 0x1, 0, 0, 0, 5, 6, 0xfc, 0, 0xff);
                    // The address length is forced to 4 bytes for this command.
                    spiApiResponse rsp = _api.WriteRegister(parms, pAddress, 4);//we must overwrite the address configuration byte asociated with the stored opcode.
                    if (rsp.Fail) { throw new ViperException(ErrorCodes.WriteFail, $" Failed to write PPB Register At Address {pAddress:X2}- Status:0x{rsp.ResponseValue:X8} - {rsp.ResponseString}  "); }
                }
            }
        }

        /// <summary>
        /// Calculates the number of PPB Register needed for the entire memory space
        /// </summary>
        /// <param name="sizeInBytes">Byte size of flash</param>
        /// <param name="sectorSetup">Sector Setup, Uniform, Hybrid Top, Hybrid Bottom</param>
        /// <param name="sectorSize">Sector Size of regular Sectors NOT the hybrid 4kb sectors</param>
        /// <returns></returns>
        public static long PpbRegistersCount(long sizeInBytes, S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize) {
            if (sectorSetup == S25XSectorStructureType.UniformSectors) {
                // A uniform layout has one PPB per sector. A hybrid layout adds 8, because the
                // small sectors each have their own PPB.
                return sizeInBytes / (uint)sectorSize;
            }
            return sizeInBytes / (uint)sectorSize + 8;
        }

        /// <summary>
        /// Validates the functionality of the job and return the results in the errors collection
        /// </summary>
        /// <param name="errors">Collection of <see cref="DriverValidationError"/> that will be used to communicate back errors</param>
        /// <returns>True if there are any errors (Errors Collection will have at least one value); False otherwise</returns>
        /// <see cref="DriverValidationError"/>
        public bool Validate(Collection<DriverValidationError> errors) {
            // The count is recomputed here so that the index bounds below match the current device
            // geometry.
            _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPages, _parms.SectorSetup, _parms.SectorSize);
            try {
                // All whitespace is removed, so "1, 3 - 5" parses the same as "1,3-5".
                PersistentProtectionBits = Regex.Replace(PersistentProtectionBits, @"\s+", "");
            } catch (ArgumentNullException) {
                PersistentProtectionBits = "";//if the persistent protection string is null set to empty string
            }

            //set default value to not write PPB
            Regions = new byte[_numberOfPpbRegisters];
            for (int i = 0; i < Regions.Length; i++) {
                Regions[i] = 0xff;
            }

            //check configuration string
            if (!PersistentProtectionBits.Equals(String.Empty)) {
                // Only digits, commas and dashes are allowed. A leading minus sign or other text
                // fails here.
                Regex badChars = new Regex(@"[^0-9,-]");
                if (badChars.IsMatch(PersistentProtectionBits)) {
                    errors.Add(new DriverValidationError(200, $"Invalid Character \"{badChars.Match(PersistentProtectionBits)}\" in PPB enabled Regions Definition: {PersistentProtectionBits} "));
                    return true;
                }

                Regex rangeRegex = new Regex("^[0-9]+-[0-9]+$");
                Regex indexRegex = new Regex("^[0-9]+$");
                string[] tokenizer = PersistentProtectionBits.Split(',');//split by comma
                int maxValue = 0;
                for (int i = 0; i < tokenizer.Length; i++) {
                    string region = tokenizer[i];
                    if (rangeRegex.IsMatch(region)) {
                        string[] regionString = region.Split('-');
                        int start;
                        // TryParse fails when digit strings are too large for an int, even though
                        // they matched the pattern.
                        if (!Int32.TryParse(regionString[0], out start)) {
                            errors.Add(new DriverValidationError(200, $"Error parsing lower PPB region range index. PPB range: {region}"));
                            return true;
                        }
                        int end;
                        if (!Int32.TryParse(regionString[1], out end)) {
                            errors.Add(new DriverValidationError(200, $"Error parsing upper PPB region range index. PPB range: {region}"));
                            return true;
                        }
                        if (end >= _numberOfPpbRegisters) {
                            errors.Add(new DriverValidationError(200, $"PPB region index cannot be higher than highest PPB region index. PPB range: {region} highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }
                        if (start > end) {
                            errors.Add(new DriverValidationError(200, $"Lower PPB region index cannot be higher than upper PPB region index when defining a PPB region range. PPB region range: {region}"));
                            return true;
                        }
                        // Entries must rise strictly. For example, "2-4,4" fails because 4 <= 4.
                        // The first entry is exempt, so "0" or "0-3" is accepted.
                        if (start <= maxValue && i != 0) {
                            errors.Add(new DriverValidationError(200, $"PPB region ranges must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {region}"));
                            return true;
                        }
                        maxValue = end;
                        for (int j = start; j <= end; j++) {
                            // Protected regions are marked with 0x00, the value
                            // ProgramPersistentProtectionBits looks for.
                            Regions[j] = 0x00;
                        }
                    } else if (indexRegex.IsMatch(region)) {
                        int index;
                        if (!Int32.TryParse(region, out index)) {
                            errors.Add(new DriverValidationError(200, $"Error parsing PPB region index. PPB region index: {region}"));
                            return true;
                        }
                        if (index >= _numberOfPpbRegisters) {
                            errors.Add(new DriverValidationError(200, $"PPB region index cannot be higher than highest PPB region index. PPB region index: {region} highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }
                        if (index <= maxValue && i != 0) {
                            errors.Add(new DriverValidationError(200, $"PPB region indexes must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {region}"));
                            return true;
                        }
                        maxValue = index;
                        Regions[index] = 0x00;
                    } else {
                        // Empty tokens fall through to here. For example, "1,,2" or a trailing
                        // comma is rejected.
                        errors.Add(new DriverValidationError(200, $"Invalid PPB region range definition \"{region}\" in PPB region range Definition: {PersistentProtectionBits} "));
                        return true;
                    }
                }
            }

            return false;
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
        public string Get(string msg) {
            return null;
        }
        /// <summary>
        /// This function is not implemented
        /// </summary>
        /// <param name="cmd">Input must be null</param>
        /// <returns>An algorithm specific value; Viper does not know how to interpret the returned value. Returns null always.</returns>
        public string Put(string cmd) {
            return null;
        }
        #endregion

        #region fields/properties

        long _numberOfPpbRegisters;
        AlgoApi.IAlgoApi _api;

        AlgoS25FS512SAlgorithmSettings _parms;

        /// <summary>
        /// Logger object to log data to the log
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }

}
