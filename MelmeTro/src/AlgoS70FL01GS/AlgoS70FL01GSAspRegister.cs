/*
 * Writes, verifies or reads the protection-type setting in the Advanced Sector Protection register
 * of one die. The action comes from the job operation in the shared algorithm settings. Run first
 * routes chip select to the die. It then either writes the two-byte register and reads it back,
 * only reads it back and compares, or reads the register and logs it. Program and Verify share
 * VerifyAspRegister, which reads with the same command byte as the Read path and throws
 * ViperException on a mismatch.
 */
using System;
using AlgoApi;
using MelmeTro.AlgoS70FL01GS;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace MelmeTro.AlgoS70FL01GS
{
    [Serializable]
    public class AlgoS70FL01GSAspRegister : IRun, IOperation
    {
        // private variables
        private IAlgoApi _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private DieIndex _dieIndex;

        public bool Optional => true;

        public string Name { get; set; }

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        [Configurable("Advanced Sector Protection Selection", ConfigurationAccess.OperationEdit, "See Notes for more info... ",ConfigurationPresentation.Normal)]
        public ProtectionType ProtectionTypeSelection { get; set; }

        /// <summary>
        /// Read command byte shared by the Read path and VerifyAspRegister; both ask
        /// ReadSpecialData for two bytes with it.
        /// </summary>
        private byte _readAspRegCommand = 0x2b;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each instance is bound to one die and starts enabled with the default persistent
        /// protection. Name carries the die index's numeric value.
        /// </summary>
        public AlgoS70FL01GSAspRegister(IAlgoApi api, AlgoS70FL01GSAlgorithmSettings parms, DieIndex dieIndex)
        {
            _api = api;
            _parms = parms;
            _dieIndex = dieIndex;
            Enabled = true;
            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;
            Name = "Die " + (uint)dieIndex + ": Security Settings";
        }

        public void Run()
        {
            // Chip select 2 is enabled only for DIE_INDEX1, and any other die index uses the first
            // chip select. This is done before any command is sent, so every command in this run
            // goes to the selected die.
            _api.EnableChipSelect2((_dieIndex == DieIndex.DIE_INDEX1) ? true : false);


            // JobOperation values other than Program, Verify and Read match no case, so Run then
            // does nothing after the chip select.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        // Write Asp Register 

                        // build apicommandParms call
                        var apiCommandParams = new SQspiCommandParameters("Write Advanced Sector Protection Register",   // Name
                            0x2F,                // Cmd1Byte
                            1,                     // Cmd1ByteCount
                            1,                    // Cmd1ByteWidth
                            1,                    // Cmd2ByteCount
                            0,                    // AddressWidth
                            0,                    // AddressCount
                            0,                    // DummyByteCount
                            5,                    // DataLaneWidthSelect 5 for 4 lanes
                            6,                    // Command3AndAddressLaneWidthSelect
                            0xFFFFFFFE,           // AddressValue
                            0,                    // PrefetchEnable
                            0xFFFFFFFF);          // DummyDataValue 

                        // The value puts 0xFF in the low byte and the protection type in the next
                        // byte, sent as two bytes. A selection whose byte value is 0x04 gives
                        // 0x04FF.
                        var ret = _api.WriteRegister(apiCommandParams, (uint)(0xFF + ((byte)ProtectionTypeSelection << 8)), 2);
                        if (ret.Fail)
                        {
                            throw new ViperException(ErrorCodes.ProblemWritingData,
                                string.Format("Die {0}: Failed to update Protection Type in Advanced Sector Protection Register - Status:0x{1:X8} - {2}  ",
                                    (uint)_dieIndex, ret.ResponseValue, ret.ResponseString));
                        }
                        // A successful write is read back at once, so Program fails if the
                        // register did not take the new type.
                        VerifyAspRegister();                        
                    }
                    break;
                case JobOperation.Verify:
                    {
                        VerifyAspRegister();
                        break;
                    }
                case JobOperation.Read:
                    {
                        // read and get data from Die
                        var response = _api.ReadSpecialData(_readAspRegCommand, 2, 10);

                        // Read only logs the two bytes, second byte first, and changes nothing on
                        // the device.
                        Logger.Info(string.Format("Die {0}: Read - Advanced Sector Protection Register from device: {1:X2} {2:X2}",
                            (uint)_dieIndex, response.ResponseData[1], response.ResponseData[0]));
                        break;
                    }
            }
        }

        private void VerifyAspRegister()
        {
            // read and get data from Die
            var response = _api.ReadSpecialData(_readAspRegCommand, 2, 10);

            Logger.Info(string.Format("Die {0}: Protection Type, Advanced Sector Protection Register - Bit:[7-0] from device:0x{1:X}",
                (uint)_dieIndex, response.ResponseData[0]));

            // Only bits 1 and 2 (mask 0x06) of the first read byte are compared, so other bits may
            // differ. For example, a selection of 0x04 matches a device byte of 0xFC, since 0xFC &
            // 0x06 is 0x04.
            if (((byte)ProtectionTypeSelection & 0x06) != (byte)(response.ResponseData[0] & 0x06))
            {
                // The message shows the full selected byte but only the masked device bits.
                throw new ViperException(ErrorCodes.DataVerifyFailed, 
                    string.Format("Die {0}: Verify Protection Type, Advanced Sector Protection Register - Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    (uint)_dieIndex, (byte)ProtectionTypeSelection, (byte)(response.ResponseData[0] & 0x06)));
            }

        }

        /// <summary>
        /// Validate and Test check no settings here: they add no errors and return false.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The data and message exchange members do nothing here and return null.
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
