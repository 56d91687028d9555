/*
 * Erases both dies in turn, whatever the job operation, using the per-die sector layout, sector
 * size and page counts from the shared settings. For each die it first sets the chip select. When
 * a hybrid layout is set, it erases 32 sectors of 4 KB at the bottom or top. It then erases the
 * die from address 0 in batches of large sectors. Every erase call is followed by EndVerifyData
 * with 20000, and a failure logs the API text and throws ViperException naming the die, which ends
 * the run.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace MelmeTro.AlgoS70FL01GS
{
    [Serializable]
    public class AlgoS70FL01GSErase : IRun, IOperation
    {
        // private variables
        private AlgoFpgaApiv04 _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private bool _enabled = true;

        public bool Optional => true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name { get; set; }

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Name is fixed rather than per die, as one instance covers both dies.
        /// </summary>
        public AlgoS70FL01GSErase(AlgoFpgaApiv04 api, AlgoS70FL01GSAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Name = "S70FL01GS-Erase";
        }

        public void Run()
        {

            // build apiCommandParms for 4KByte Erase
            var apiCommandParms = new SQspiCommandParameters("Erase Command - 4K",   // Name
                0x21,                // Cmd1Byte
                1,                     // Cmd1ByteCount
                1,                    // Cmd1ByteWidth
                1,                    // Cmd2ByteCount
                4,                    // AddressWidth
                0,                    // AddressCount
                0,                    // DummyByteCount
                5,                    // DataLaneWidthSelect 5 for 4 lanes
                6,                    // Command3AndAddressLaneWidthSelect
                0xFC,                 // AddressValue
                0,                    // PrefetchEnable
                0xDF);                // DummyDataValue 

            // build apiCommandParms for 64KByte/256KByte Erase
            var apiCommandParmsSectorErase = new SQspiCommandParameters("Erase Command - 64K or 256K", // Name
                0xDC,                // Cmd1Byte
                1,                     // Cmd1ByteCount
                1,                    // Cmd1ByteWidth
                1,                    // Cmd2ByteCount
                4,                    // AddressWidth
                0,                    // AddressCount
                0,                    // DummyByteCount
                5,                    // DataLaneWidthSelect 5 for 4 lanes
                6,                    // Command3AndAddressLaneWidthSelect
                0xFC,                 // AddressValue
                0,                    // PrefetchEnable
                0xDF);                // DummyDataValue 

            // execute for 2 dies
            for (uint i = 0; i < 2; i++)
            {
                // Die 0 uses the first chip select and die 1 uses chip select 2. The setting
                // lookups below use the same i to pick the Die0 or Die1 field.
                _api.EnableChipSelect2((i == 1) ? true : false);
                Console.WriteLine("Die {0}: *** Device Erase Operation() ", i);

                // set the sectors based on the sector structure type selected

                // for bottom hybrid structure
                if ((i == 0 ? _parms.SectorSetupDie0 : _parms.SectorSetupDie1) == S25XSectorStructureType.BottomHybridConfiguration)
                {
                    Console.WriteLine("Die {0}: *** Device Erase Operation() - 32 x 4k Sectors at bottom ", i);
                    // Bottom hybrid: the 4K command covers 32 × 0x1000 = 0x20000 bytes starting at
                    // address 0.
                    _api.EraseDevice(apiCommandParms, 32, 0x1000, 0, 0x1000);
                    var apiResp1 = _api.EndVerifyData(20000);
                    if (apiResp1.Fail)
                    {
                        Logger.Info("Die {0}: Erase: Info from API: {1}",i, apiResp1.ResponseString);
                        throw new ViperException(ErrorCodes.ProblemErasingAlgorithm,
                            string.Format("Die {0}: Device Erase TimeOut ERROR at address 0 ", i));
                    }
                }
                // for top hybrid structure
                else if ((i == 0 ? _parms.SectorSetupDie0 : _parms.SectorSetupDie1) == S25XSectorStructureType.TopHybridConfiguration)
                {
                    Console.WriteLine("Die {0}: *** Device Erase Operation() - 32 x 4k Sectors at top ", i);
                    // The top 4k sector address starts at (user page size of the die - 128kByte from the top)
                    uint _addressForErase = (uint)(_parms.NumUserPagePerDie * _parms.PageSize - (0x40 * 0x800));
                    // With 262144 pages of 256 bytes, the product is 0x4000000, and subtracting
                    // 0x40 * 0x800 = 0x20000 starts the erase at 0x3FE0000.
                    _api.EraseDevice(apiCommandParms, 32, 0x1000, _addressForErase, 0x1000);
                    var apiResp1 = _api.EndVerifyData(20000);
                    if (apiResp1.Fail)
                    {
                        Logger.Info("Die {0}: Erase: Info from API: {1}", i, apiResp1.ResponseString);
                        throw new ViperException(ErrorCodes.ProblemErasingAlgorithm,
                            string.Format("Die {0}: Device Erase TimeOut ERROR at address 0 ", i));
                    }
                }

                // steps and increments for a page (64k/256k) erase command
                int stepFor64k = 1;
                // When neither hybrid layout is set, no 4K erase runs. stepFor64k is 4 for 64 KB
                // sectors and 1 otherwise. It multiplies the loop bound, the increment and the
                // sector count, and it divides the sector size, so each batch spans 0x400000 bytes
                // either way.
                if ((i == 0 ? _parms.SectorSizeDie0 : _parms.SectorSizeDie1) == S25XSectorSize.Sectors64Kb)
                {

                    Console.WriteLine("Die {0}: Using 64KB Command", i);                  
                    stepFor64k = 4;
                }

                // step resolution is 16 for 16 pages of 256 KB size each
                // for loop for number of x256k pages, starting page address 0
                for (uint pageCount = 0; pageCount < (((_parms.NumUserPagePerDie / 512) * stepFor64k)); pageCount = pageCount + (uint)(16 * stepFor64k))
                {
                    // The bound is (NumUserPagePerDie / 512) × stepFor64k. For 131072 pages that
                    // gives 256, so with 256 KB sectors pageCount runs 0, 16, …, 240. With 64 KB
                    // sectors the bound is 1024 and pageCount runs 0, 64, …, 960, again 16
                    // batches.
                    Console.WriteLine("Die {0}: *** Device Erase Operation() - Page count {1} ", i, pageCount);

                    // calculate Page Address
                    // 256K = 0x40000, 64K = 0x10000
                    uint _startAddress = (uint)(pageCount * (0x40000 / stepFor64k));

                    // pageCount counts sectors of the chosen size, so the start address is
                    // pageCount times that size. Both 240 × 0x40000 and 960 × 0x10000 give the
                    // same last batch start, 0x3C00000.
                    _api.EraseDevice(apiCommandParmsSectorErase, (uint)(16 * stepFor64k), (uint)(0x40000 / stepFor64k),
                        _startAddress, (uint)(0x40000 / stepFor64k));

                    var apiResp1 = _api.EndVerifyData(20000);
                    if (apiResp1.Fail)
                    {
                        Logger.Info("Die {0}: Erase: Info from API: {1}", i, apiResp1.ResponseString);
                        throw new ViperException(ErrorCodes.ProblemErasingAlgorithm,
                            string.Format("Die {0}: Device Erase TimeOut ERROR at address 0x{1:X} ", i, _startAddress));
                    }
                }

            }
        }
        /// <summary>
        /// Validate and Test add no errors and return false, and the data and message exchange
        /// members return null.
        /// </summary>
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
