using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using MelmeTro.AlgoS25FL512S;
using ViperExceptions;

namespace MelmeTro.AlgoS25FS127S
{
    [Serializable]
    public class AlgoS25FL127SErase : IRun // operation control
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private AlgoS25FL512SAlgorithmSettings _parms;
        private bool _enabled = true;

        public AlgoS25FL127SErase(IAlgoApi api, AlgoS25FL512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        #region "IRun"

        public bool Optional { get { return true; } }

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public string Name { get { return "S25FL127S-Erase"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Performs a run, a driver command for a specific region
        /// </summary>
        public void Run()
        {
            Console.WriteLine(" *** Device Erase Operation() ");

            SQspiCommandParameters sectorEraseCommand = new SQspiCommandParameters("Erase Command - 4K", 0x21, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xDF);
            SQspiCommandParameters blockEraseCommand = new SQspiCommandParameters("Erase Command - 64K or 256K", 0xDC, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xDF);

            // Check the erase type
            if (_parms.SectorSetup == S25XSectorStructureType.BottomHybridConfiguration)
            {
                Console.WriteLine(" *** Device Erase Operation() - 16 x 4k Sectors at bottom ");
                // Erase one 64K block uses 16, 4K erases
                _api.EraseDevice(sectorEraseCommand, 16, 4096, 0x0);                // Erase 16 4k sectors at the bottom

                // Wait & check device has completed its operation
                spiApiResponse eraseResponse = _api.EndVerifyData(20000U);  // Wait for the proper busy bit state with a timeout

                if (eraseResponse.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}", eraseResponse.ResponseString);
                    throw new ViperException(ErrorCodes.ERASE_FAILED, string.Format(" Device Erase TimeOut ERROR at address 0 "));
                }
            }
            else if (_parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration)
            {
                Console.WriteLine(" *** Device Erase Operation() - 16 x 4k Sectors at top ");

                // 16 MiB - 0x10000 = 0xFF0000, the start of the top 64KB. The uint cast assumes
                // the array fits in 4 GiB.
                uint address_top_sector = (uint)(_parms.NumUserPages * _parms.PageSize - 0x10000);
                // Erase one 64K block uses 16, 4K erases
                _api.EraseDevice(sectorEraseCommand, 16, 4096, address_top_sector);         // Erase 16 4k sectors at the top

                // Wait & check device has completed its operation
                spiApiResponse eraseResponse = _api.EndVerifyData(20000U);  // Wait for the proper busy bit state with a timeout

                if (eraseResponse.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}", eraseResponse.ResponseString);
                    // The message says address 0 even though this branch erases at the top.
                    throw new ViperException(ErrorCodes.ERASE_FAILED, string.Format(" Device Erase TimeOut ERROR at address 0 "));
                }
            }

            // For 256KB sectors the factor is 1. For 64KB it is 4, so each batch covers the same 2
            // MiB with four times as many commands.
            int erase_size = 1;
            if (_parms.SectorSize == S25XSectorSize.Sectors64Kb)
            {
                Console.WriteLine("Using 64KB Command");
                erase_size = 4;
            }

            // The limit counts the 256KB blocks of the array. For 64KB: 16 MiB / 256KB * 4 = 256 and
            // the step is 32, giving 8 batches. Each batch sends 32 erases of 64KB, and address =
            // i*0x10000 gives 0, 0x200000, ... For 256KB: the limit is 64 and the step is 8, with 8
            // erases of 256KB at i*0x40000, which gives the same addresses.
            for (uint i = 0; i < _parms.NumUserPages * _parms.PageSize / 0x40000 * erase_size; i += 8 * (uint)erase_size)
            {
                Console.WriteLine(" *** Device Erase Operation() - Page count {0} ", i);
                uint address = (uint)(i * (0x40000/erase_size));
                // With the hybrid layout the 64KB block erase also hits the parameter area, which
                // was already cleared by the 4K erases above.
                _api.EraseDevice(blockEraseCommand, (uint)(8 * erase_size), (uint)(262144/erase_size), address);

                // Wait & check device has completed its operation
                spiApiResponse eraseResponse = _api.EndVerifyData(20000U);  // Wait for the proper busy bit state with a timeout

                if (eraseResponse.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}", eraseResponse.ResponseString);
                    throw new ViperException(ErrorCodes.ERASE_FAILED, string.Format(" Device Erase TimeOut ERROR at address 0x{0:X} ", address));
                }

            }
        }

        /// <summary>
        /// Validates erase
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>true/false</returns>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }

        /// <summary>
        /// Tests erase
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>true/false</returns>
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public byte[] GetData(byte[] data) { return null; }

        /// <summary>
        /// Puts the data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public byte[] PutData(byte[] data) { return null; }

        /// <summary>
        /// Gets the specified MSG.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns></returns>
        public string Get(string msg) { return null; }

        /// <summary>
        /// Puts the specified CMD.
        /// </summary>
        /// <param name="cmd">The CMD.</param>
        /// <returns></returns>
        public string Put(string cmd) { return null; }

        #endregion
    }
}
