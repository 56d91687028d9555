/*
 * Erases the whole flash array as one queued operation. Run first clears the 32 small 4 KB sectors
 * when the settings describe a hybrid layout, at the bottom or top of memory. It then walks the
 * array from address 0 to the end in batches of larger-sector erases. Each batch is awaited
 * through EndVerifyData, and a failed response is logged and raised as an erase error, which stops
 * the remaining batches.
 */
using AlgoApi;
using MelmeTro.AlgoS25FL512S;
using DataIO.Logger;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace MelmeTro.AlgoS25FLxxS
{
    [Serializable]
    public class AlgoS25FLxxSEraseV04 : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoFpgaApiv04 _api;
        private AlgoS25FL512SAlgorithmSettings _parms;

        public bool Optional { get { return true; } }

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public string Name { get { return "S25F-Erase"; } }

        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        public AlgoS25FLxxSEraseV04(AlgoFpgaApiv04 api, AlgoS25FL512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
        }

        public void Run()
        {
            Console.WriteLine(" *** Device Erase Operation() ");

            SQspiCommandParameters cmd1 = new SQspiCommandParameters("Erase Command - 4K", 0x21, 1, 1, 1, 4, 0x00, 0, 5, 6, 0xFC, 0, 0b11011111);
            SQspiCommandParameters cmd2 = new SQspiCommandParameters("Erase Command - 64K or 256K", 0xDC, 1, 1, 1, 4, 0x00, 0, 5, 6, 0xFC, 0x00, 0b11011111);

            if(_parms.SectorSetup == S25XSectorStructureType.BottomHybridConfiguration)
            {
                Console.WriteLine(" *** Device Erase Operation() - 32 x 4k Sectors at bottom ");
                _api.EraseDevice(cmd1, 32, 4096, 0x000000);
                spiApiResponse rsp = _api.EndVerifyData( 20000 );
                if(rsp.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}", rsp.ResponseString);
                    throw new ViperException(ErrorCodes.LbvErrorDeviceErase, string.Format(" Device Erase TimeOut ERROR at address 0 ") );
                }
            }
            else if(_parms.SectorSetup == S25XSectorStructureType.TopHybridConfiguration)
            {
                Console.WriteLine(" *** Device Erase Operation() - 32 x 4k Sectors at top ");
                // The 4 KB sectors fill the top 128 KB, so the start is the total bytes minus
                // 131072. For 65536 pages of 256 bytes that is 16777216 − 131072 = 16646144
                // (0xFE0000).
                uint startAddress = (uint)(_parms.NumUserPages * _parms.PageSize - (64 * 1024 * 2));
                _api.EraseDevice(cmd1, 32, 4096, startAddress);
                spiApiResponse rsp = _api.EndVerifyData( 20000 );
                if(rsp.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}", rsp.ResponseString);
                    throw new ViperException(ErrorCodes.LbvErrorDeviceErase, string.Format(" Device Erase TimeOut ERROR at address 0 ") );
                }
            }

            // Divisor applied to the 256 KB sector size: 1 keeps 256 KB sectors and 4 gives 64 KB.
            // It also scales the loop bound, the step and the per-batch count, so every batch
            // covers 2 MB.
            var eraseMode = 1;
            if(_parms.SectorSize == S25XSectorSize.Sectors64Kb)
            {
                Console.WriteLine("Using 64KB Command");
                eraseMode = 4;
            }

            // The counter counts sectors, not bytes, and the bound uses only the page count
            // divided by 512. For 32768 pages in uniform mode the bound is 64 and the step 8,
            // giving 8 batches at 0, 2 MB, … 14 MB. In 64 KB mode the bound is 256 and the step
            // 32, again 8 batches of 32 sectors.
            for(uint address=0; address < (_parms.NumUserPages / 512) * eraseMode ; address += (8 * (uint)eraseMode))
            {
                Console.WriteLine(" *** Device Erase Operation() - Sector count {0} ", address);
                // Converts the sector counter to a byte address; counter 8 in uniform mode gives 8
                // × 262144 = 2097152 (0x200000).
                uint address_sector = (address) * (uint)(256 * 1024 / eraseMode);
                _api.EraseDevice(cmd2, (8 *  (uint)eraseMode), (256 * 1024 / (uint)eraseMode), address_sector, (256 * 1024 / (uint)eraseMode));
                spiApiResponse rsp = _api.EndVerifyData( 20000 );
                if(rsp.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}", rsp.ResponseString);
                    throw new ViperException(ErrorCodes.LbvErrorDeviceErase, string.Format(" Device Erase TimeOut ERROR at address 0x{0:X} ", address_sector) );
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] data)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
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
