using AlgoApi;
using MelmeTro.AlgoS70FL01GS;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using ViperExceptions;

namespace MelmeTro.AlgoS9950400
{
    /// <summary>
    /// Advanced Sector Protection Register Driver.
    /// </summary>
    [Serializable]
    public class AlgoS9950400AspRegister : IRun, IOperation
    {
        /// <summary>
        /// Protection Type Options
        /// </summary>
        public enum ProtectionType
        {
            /// <summary>
            /// Used to define Default Persistent Protection Mode in Advanced Sector Prtection Register. (ASPRD) Bit: 2:1 = 11
            /// </summary>
            [System.ComponentModel.Description("0x67: Default Persistent Protection Mode (default)")]
            DefaultPersistentProtection = 0xFF,
            /// <summary>
            /// Used to define Persistent Protection Mode in Advanced Sector Prtection Register. (ASPRD) Bit: 2:1 = 10
            /// </summary>
            [System.ComponentModel.Description("0x65: Select Persistent Protection Mode")]
            PersistentProtectionMode = 0xFD,
            /// <summary>
            /// Used to define Password Protection Mode in Advanced Sector Prtection Register. (ASPRD) Bit: 2:1 = 01
            /// </summary>
            [System.ComponentModel.Description("0x63: Select Password Protection Mode")]
            PasswordProtectionMode = 0xFB
        }

        //Name of the driver.
        /// <summary>
        /// Run Name property
        /// </summary>
        public String Name { get; set; }

        //Allows the Driver to be optional and to be run or skipped as needed.
        /// <summary>
        /// Optional Property
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Flag which Designate a driver should run before or after forcing device state to ON.
        /// </summary>
        public bool ModifiesDevice { get { return true; } } // This will always be set for drivers that physically change the device state.


        /// <summary>
        /// Configures driver running at serial mode wil not parallelized by host driver.
        /// </summary>
        public bool RunSerial { get { return false; } }  // Set to true for the driver to run in serial mode.


        #region Declarations
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private DieIndex _dieIndex;
        #endregion Declarations

        /// <summary>
        /// Enabled
        /// </summary>
        public bool Enabled { get; set; }

        [Configurable("Advanced Sector Protection Selection", access: ConfigurationAccess.ReadWrite,
                        note: "See Notes for more info... ", presentation: ConfigurationPresentation.ComboBoxSpecial)]
        public ProtectionType ProtectionTypeSelection { get; set; }

        /// <summary>
        /// One read command is shared by the Read and Verify paths, so both read the register in
        /// the same way.
        /// </summary>
        private byte _readAspRegCommand = 0x2B;
        

        /// <summary>
        /// Constructor
        /// </summary> 
        public AlgoS9950400AspRegister(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parms, DieIndex dieIndex)
        {
            _api = api;
            _parms = parms;
            _dieIndex = dieIndex;
            Enabled = true;
            // Starts on the default mode until the user picks another in the configuration combo
            // box.
            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;

            // The die number is in the name so that log lines and errors from the two dies can be
            // told apart.
            Name = $"Die {(uint)dieIndex}: Security Settings";
        }
        
        /// <summary>
        /// Run - reads or writes asp register using BOP fields.
        /// </summary>
        public void Run()
        {
            // Only die 1 drives the second chip select. Every command below goes to the die chosen
            // here, so this call must come before any register access.
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:

                    //Write Advanced Sector Protection Register
                    SQspiCommandParameters writeAspReg = new SQspiCommandParameters("Write Advanced Sector Protection Register",
                        0x2F, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    // Sends two data bytes: the selected mode as the low byte, then 0xFF as the
                    // high byte. For example, PasswordProtectionMode sends 0xFB then 0xFF.
                    var response = _api.WriteCmdFifoData(writeAspReg, 0, new byte[] { (byte)ProtectionTypeSelection, 0xFF }, true);

                    // A failed transfer throws before any read-back, so Verify never runs against
                    // a half-written register.
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.ForceFail, $"Die {(uint)_dieIndex}: Failed to update Protection Type in Advanced Sector Protection Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                    }
                    // Reads the register back after the write, so a write that reports success but
                    // does not take effect still fails the job.
                    VerifyAspRegister();
                    break;
                case JobOperation.Verify:
                    VerifyAspRegister();
                    break;
                case JobOperation.Read:
                    SQspiCommandParameters rdAspReg = new SQspiCommandParameters("Read Advanced Sector Protection Register",
                        _readAspRegCommand, 1, 0, 1, 0, 0, 0);
                    byte[] aspRegVal;
                    // Reads two bytes. Index 0 is the low byte and index 1 the high byte, which is
                    // why the log prints index 1 first.
                    _api.ReadDataFifo(rdAspReg, 0, 1, 2, out aspRegVal);
                    Logger.Info($"Die {(uint)_dieIndex}: Read - Advanced Sector Protection Register from device: {aspRegVal[1]:X2} {aspRegVal[0]:X2}");
                    break;
            }
        }

        private void VerifyAspRegister()
        {
            SQspiCommandParameters rdAspReg = new SQspiCommandParameters("Read Advanced Sector Protection Register",
                        _readAspRegCommand, 1, 0, 1, 0, 0, 0);
            byte[] aspRegVal;
            _api.ReadDataFifo(rdAspReg, 0, 1, 2, out aspRegVal);
            // Logs only the low byte, because that byte holds the mode bits checked below.
            Logger.Info($"Die {(uint)_dieIndex}: Protection Type, Advanced Sector Protection Register - Bit:[7-0] from device:0x{aspRegVal[0]:X}");

            // Only bits 2:1 are compared, because they hold the protection mode and the other bits
            // may legitimately differ. For example, a selection of 0xFD masks to 0x4, so a device
            // value of 0xFD or 0x05 both pass.
            if (((byte)ProtectionTypeSelection & 0x6) != (aspRegVal[0] & 0x6))
            {
                throw new ViperException(ErrorCodes.VerifyFailed, $"Die {(uint)_dieIndex}: Verify Protection Type, Advanced Sector Protection Register - Bit:[7-0] - Expected:0x{(byte)ProtectionTypeSelection:X} - Actual:0x{(byte)(aspRegVal[0] & 0x6):X} ");
            }
        }

        /// <summary>
        /// Validate
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Test
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region Unused Interface Implementations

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
        #endregion
    }
}
