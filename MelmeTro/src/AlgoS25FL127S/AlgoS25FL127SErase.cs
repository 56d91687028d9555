/*
 * Erases the main flash array in batches of sector-erase commands sent through the FPGA API, with
 * the sector layout taken from the shared settings. The layout is bottom hybrid or top hybrid, and
 * any other value is handled as uniform 256KB sectors. After each batch EndVerifyData waits with a
 * 20000 limit, and a failed response throws an OperationTimeout ViperException, so no later batch
 * is issued. Only Run does work; the other interface members return fixed values.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Viper.DriverInterface;
using AlgoApi;
using ViperExceptions;
using MelmeTro.AlgoS25FL512S;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;

namespace MelmeTro.AlgoS25FL127S
{
    [Serializable]
    public class AlgoS25FL127SErase : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private const uint KBYTE = 1024;
        AlgoFpgaApiv04 _api;
        private AlgoS25FL512SAlgorithmSettings _parms;
        private bool _enabled = true;


        /// <summary>
        /// Constructor for AlgoS25FL127SErase
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        public AlgoS25FL127SErase(AlgoFpgaApiv04 api, AlgoS25FL512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        public bool Optional => true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public String Name => "S25FL127S-Erase";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public void Run()
        {       
            
            Console.WriteLine(" *** Device Erase Operation() ");

            // Both commands use four-byte-address opcodes; the second serves both the 64KB and the
            // 256KB sectors, with the sector size passed separately to EraseDevice.
            SQspiCommandParameters eraseCommand4kb = new SQspiCommandParameters("Erase Command - 4K", (uint)FourByteAddressing.Sector, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xDF);
            SQspiCommandParameters eraseCommand64kb = new SQspiCommandParameters("Erase Command - 64K or 256K", (uint)FourByteAddressing.SectorEraseP4, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xDF);

            uint addressIndex = 0;

            if (_parms.SectorSetup == S25XSectorStructureType.BottomHybridConfiguration)
            {
                Console.WriteLine(" *** Device Erase Operation() - 16 x 4kB Sectors at bottom ");
                // Sixteen 4KB sectors from address 0 cover the bottom 64KB; the last argument
                // equals the sector size in bytes, as in every call below.
                _api.EraseDevice(eraseCommand4kb, 16, KBYTE*4, 0, 4096);
                spiApiResponse res = _api.EndVerifyData(20000);
                if (res.Fail)
                {
                    Logger.Info($" Erase: Info from API: {res.ResponseString}");
                    throw new ViperException(AlgoFoundation.ErrorCodes.OperationTimeout, $" Device Erase TimeOut ERROR at address {0} ");
                }

                Console.WriteLine(" *** Device Erase Operation() - 255 x 64kB Sectors at top ");
                // The loop runs for sectorCount 0, 15, ..., 240, which gives 17 batches of 15
                // sectors. That covers exactly 255 sectors only because 15 divides 255; a batch
                // size that does not divide it would make the last batch reach past the array end.
                uint eraseSectorsPerCommand = 15;
                for (uint sectorCount = 0; sectorCount < 255; sectorCount += eraseSectorsPerCommand)
                {
                    // The 64KB offset skips the area just erased: sectorCount 15 gives 15 * 65536
                    // + 65536 = 0x100000, and the batch at 240 ends at 0x1000000, the end of the
                    // 16MB array.
                    addressIndex = (sectorCount * 64 * KBYTE + 64 * KBYTE);
                    _api.EraseDevice(eraseCommand64kb, eraseSectorsPerCommand, KBYTE * 64, addressIndex, 65536);
                    res = _api.EndVerifyData(20000);
                    if (res.Fail)
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.OperationTimeout, $" {res.ResponseString} at address 0x{addressIndex:X} ");
                    }
                }

            }
            else if(_parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration)
            {
                Console.WriteLine(" *** Device Erase Operation() - 255 x 64kB Sectors at bottom ");

                uint eraseSectorsPerCommand = 15;
                for (uint sectorCount = 0; sectorCount < 255; sectorCount += eraseSectorsPerCommand)
                {
                    // Here the 64KB sectors start at 0, so the batches cover everything below
                    // 0xFF0000 and leave the top 64KB to the 4KB erase below.
                    addressIndex = (sectorCount * 64 * KBYTE);
                    _api.EraseDevice(eraseCommand64kb, eraseSectorsPerCommand, KBYTE * 64, addressIndex, 65536);
                    spiApiResponse res = _api.EndVerifyData(20000);
                    if (res.Fail)
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.OperationTimeout, $" {res.ResponseString} at address 0x{addressIndex:X} ");
                    }
                }

                Console.WriteLine(" *** Device Erase Operation() - 16 x 4kB Sectors at top ");
                // With 65536 pages of 256 bytes this is 16,777,216 - 65,536 = 0xFF0000, the start
                // of the top 64KB.
                addressIndex = (uint)((_parms.NumUserPages * _parms.PageSize) - (64 * KBYTE));
                _api.EraseDevice(eraseCommand4kb, 16, KBYTE * 4, addressIndex, 4096);
                spiApiResponse res1 = _api.EndVerifyData(20000);
                if (res1.Fail)
                {
                    Logger.Info($" Erase: Info from API: {res1.ResponseString}");
                    throw new ViperException(AlgoFoundation.ErrorCodes.OperationTimeout, $" Device Erase TimeOut ERROR at address {0} ");
                }

            }
            else //Uniform Sector erase
            {
                Console.WriteLine(" *** Device Erase Operation() - 64 x 256kB Sectors at top ");

                // Four batches at 0, 0x400000, 0x800000 and 0xC00000, each of 16 sectors of 256KB,
                // cover the 64 sectors of the array.
                uint eraseSectorsPerCommand = 16;
                for (uint sectorCount = 0; sectorCount < 64; sectorCount += eraseSectorsPerCommand)
                {
                    addressIndex = (sectorCount * 256 * KBYTE);
                    _api.EraseDevice(eraseCommand64kb, eraseSectorsPerCommand, KBYTE * 256, addressIndex, 262144);
                    spiApiResponse res = _api.EndVerifyData(20000);
                    if (res.Fail)
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.OperationTimeout, $" {res.ResponseString} at address 0x{addressIndex:X} ");
                    }
                }

            }
        }

        /// <summary>
        /// Returns false without checking anything, as Test does; the data and message members
        /// below all return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }


        public Byte[] GetData(byte[] data)
        {
            return null;
        }

        public Byte[] PutData(byte[] data)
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
