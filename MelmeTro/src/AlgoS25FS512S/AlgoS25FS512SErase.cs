/*
 * Erases the whole chip in one or two passes, choosing the commands from the settings that the
 * pre-region step fills in: InterfaceMode gives the lane count, SectorSetup decides whether the 4
 * KB pass runs, and SectorSize sets the main sector step. Each pass is queued through EraseDevice
 * and then checked with EndVerifyData before the next begins, so a failed 4 KB pass stops the run
 * before the main erase.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Erases the device: first the eight 4 KB sectors of a hybrid layout, at the bottom or at the
    /// top, then every 64 KB or 256 KB sector. The commands go out in the interface the device is in.
    /// </summary>
    [Serializable]
    public class AlgoS25FS512SErase : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly IAlgoFpgaV04 _api;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;

        public bool Enabled { get; set; }

        public string Name => "S25FS512S-Erase";

        public AlgoS25FS512SErase(IAlgoFpgaV04 api, AlgoS25FS512SAlgorithmSettings parms, AlgoS25FS512SData dataHelper)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            // QPI sends the command, address and data on 4 lines; any other mode uses 1.
            uint lanes = _parms.InterfaceMode == S25XInterfaceMode.Qpi ? 4u : 1u;
            // For example, 0x40000 pages of 256 bytes give 0x4000000 bytes.
            uint deviceSize = (uint)(_parms.NumUserPages * _parms.PageSize);

            if (_parms.SectorSetup != S25XSectorStructureType.UniformSectors)
            {
                var erase4K = new SQspiCommandParameters("Erase Command - 4K", 0x21, lanes, lanes, 0, 4, 0, 0, 5, 6, 0xFC, 0, 0xDF);
                // The 4 KB sectors take the lowest or the highest 32 KB.
                uint start = _parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration ? deviceSize - 0x8000 : 0;
                _api.EraseDevice(erase4K, 8, 0x1000, start, 0x1000);
                CheckErase(start);
            }

            uint sectorSize = (uint)_parms.SectorSize;
            var sectorErase = new SQspiCommandParameters("Erase Command - 64K or 256K", 0xDC, lanes, lanes, 0, 4, 0, 0, 5, 6, 0xFC, 0, 0xDF);
            // The sector count uses integer division, so 0x4000000 bytes over 0x40000 gives 256
            // sectors, and any remainder below one sector is not erased.
            _api.EraseDevice(sectorErase, deviceSize / sectorSize, sectorSize, 0, sectorSize);
            CheckErase(0);
        }

        private void CheckErase(uint address)
        {
            // On failure the API's message is logged and then thrown along with the pass's start
            // address.
            spiApiResponse response = _api.EndVerifyData(20000);
            if (response.Fail)
            {
                Logger.Info("Erase: Info from API: {0}", response.ResponseString);
                throw new ViperException(ErrorCodes.ProblemErasingAlgorithm, $"Device Erase ERROR from address 0x{address:X} - {response.ResponseString}");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Adds no errors and reports none.
            return false;
        }
    }
}
