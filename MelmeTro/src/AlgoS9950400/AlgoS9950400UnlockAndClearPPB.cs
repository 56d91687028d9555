using AlgoApi;
using MelmeTro.AlgoS70FL01GS;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using ViperExceptions;
using AlgoFoundation;
using System.Linq;

namespace MelmeTro.AlgoS9950400
{
    /// <summary>
    /// Clear general purpose non-volatile registers
    /// </summary>
    [Serializable]
    public class AlgoS9950400UnlockAndClearPPB : IRun, IOperation
    {
        #region Declarations
        /// <summary>
        /// Name of the driver.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Allows the Driver to be optional and to be run or skipped as needed.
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private long _numberOfPpbRegisters;
        private AlgoS70FL01GSData _dataHelper;
        private IAlgoFpgaV04 _api;
        private DieIndex _dieIndex;

        private AlgoS70FL01GSAlgorithmSettings _parms;

        #endregion Declarations

        /// <summary>
        /// Enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoS9950400UnlockAndClearPPB(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings algoParameter, AlgoS70FL01GSData dataHelper, DieIndex dieIndex)
        {
            _api = api;
            _parms = algoParameter;
            _dataHelper = dataHelper;
            _dieIndex = dieIndex;
            Enabled = true;
            Name = $"Die {(uint)_dieIndex}: Device Setup";
        }

        /// <summary>
        /// Run - Unlock Password Register and Clears all bits in Persistent Protection Bit (PPB).
        /// </summary>
        public void Run()
        {
            // HostDriver determines serial or parallel mode for running drivers.
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);


            var sectorSetup = DieIndex.DIE_INDEX0 == _dieIndex ? _parms.SectorSetupDie0 : _parms.SectorSetupDie1;
            var sectorSize = DieIndex.DIE_INDEX0 == _dieIndex ? _parms.SectorSizeDie0 : _parms.SectorSizeDie1;
            // The region count comes from the die size in bytes (page size times user pages per
            // die) and this die's sector layout.
            _numberOfPpbRegisters = PpbRegistersCount(_parms.PageSize * _parms.NumUserPagePerDie, sectorSetup, sectorSize);

            //Read Advanced Sector Protection Register
            SQspiCommandParameters readAspReg = new SQspiCommandParameters("Read Advanced Sector Protection Register", 0x2B, 1, 0, 1, 0, 0, 0);
            byte[] aspRegVal;
            _api.ReadDataFifo(readAspReg, 0, 1, 1, out aspRegVal);

            // This is true exactly when bit 2 is clear, which matches the password-mode selection
            // (0xFB) in the protection-type enum. Only then is an unlock sent.
            if ((aspRegVal[0] | 0xFB) == (0xFB))
            {
                // Sends this die's password with its byte order reversed. LINQ Reverse builds a
                // new sequence, so the stored password keeps its order.
                byte[] reverseEndianPassword = (DieIndex.DIE_INDEX0 == _dieIndex ? _parms.Ref.PasswordDie0 : _parms.Ref.PasswordDie1).Reverse().ToArray();

                //Password Unlock
                SQspiCommandParameters passwordUnlock = new SQspiCommandParameters("Password Unlock",
                    0xE9, 1, 0, 1, 0, 0, 0, 5, 6, 0xFC, 0, 0xBF);

                // Password unlock failed
                var passwordResponse = _api.WriteCmdFifoData(passwordUnlock, 0, reverseEndianPassword, true);

                if (passwordResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.ForceFail, $"Die {(uint)_dieIndex}: Unlock Password Fail ");
                }

                // Password unlock status returned error bit set.
                if (_dataHelper.ProgrammingErrorBitIsSet()) 
                {
                    throw new ViperException(ErrorCodes.ForceFail, $"Die {(uint)_dieIndex}: Device is in Password Protection Mode, Password unlock command failed ");
                }
            }

            // Runs whether or not an unlock was needed, because the dynamic bits are cleared in
            // every mode.
            ClearDynamicProtectionBits(sectorSetup, sectorSize);

        }

        private void ClearDynamicProtectionBits(S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            SQspiCommandParameters clearDynamicData = new SQspiCommandParameters("Write DYB", 0xE1, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0, 0xBF);

            // Sends one write per region, over the count set in Run. That count must come from the
            // same layout and size as the address mapping.
            for (int i = 0; i < _numberOfPpbRegisters; i++)
            {
                uint regionAddress = (uint)GetAddressFromRegionIndex(i, sectorSetup, sectorSize);

                // Writes 0xFF for each region.
                var response = _api.WriteCmdFifoData(clearDynamicData, regionAddress, new byte[] { 0xFF }, true);

                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.ForceFail, $"Die {(uint)_dieIndex}: Failed to clear Dynamic Protection Register At Address {regionAddress:X2}- Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                }
            }
        }

        private long GetAddressFromRegionIndex(int regionIndex, S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            if (sectorSetup == S25XSectorStructureType.BottomHybridConfiguration)
            {
                // In the bottom hybrid layout, the first 32 regions are 4 KB (0x1000) each and
                // cover the lowest 128 KB. Later regions step by the sector size, offset by 30.
                // For example, with 0x10000 sectors, index 31 maps to 0x1F000 and index 32 maps to
                // 0x20000.
                if (regionIndex  < 32) //Below 128k
                    return regionIndex * 0x1000;
                else
                    return (regionIndex - 30) * (long)sectorSize;
            }
            else if (sectorSetup == S25XSectorStructureType.TopHybridConfiguration)
            {
                // In the top hybrid layout, uniform sectors come first and the last 32 regions are
                // 4 KB each, placed after the final uniform sector.
                if (regionIndex <= _numberOfPpbRegisters - 33) //regionIndex starts with 0
                    return regionIndex * (long)sectorSize;
                else
                    return ((regionIndex - (_numberOfPpbRegisters - 32)) * 0x1000) + ((_numberOfPpbRegisters - 32) * (long)sectorSize);
            }
            else
            {
                // In the uniform layout, every region is one sector.
                return regionIndex * (long)sectorSize;
            }
        }

        /// <summary>
        /// get PPB register count
        /// </summary>
        /// <param name="sizeInBytes"></param>
        /// <param name="sectorSetup"></param>
        /// <param name="sectorSize"></param>
        public static long PpbRegistersCount(long sizeInBytes, S25XSectorStructureType sectorSetup, S25XSectorSize sectorSize)
        {
            // Enum value 0 means the uniform layout, with one region per sector. The hybrid
            // layouts add 30 regions: 32 small regions stand in for two sectors, which matches the
            // offset of 30 in the address mapping. For example, a 64 MB die with 0x10000 sectors
            // gives 1024 uniform regions or 1054 hybrid regions.
            if (sectorSetup == 0)
            {
                return (sizeInBytes / (long)sectorSize);
            }
            else
            {
                return (sizeInBytes / (long)sectorSize + 30);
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
