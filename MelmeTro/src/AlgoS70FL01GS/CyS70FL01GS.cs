/*
 * Sets up a dual-die serial NOR flash algorithm. The constructor fills in the device identity,
 * geometry, timing, pin filter and the help text. Init then builds one shared settings object, the
 * command parameter sets, three memory regions (the whole flash plus one secure silicon region per
 * die) and the ordered pre- and post-region operation lists. ConstructOperationQueue picks
 * pre-region operations by list position and appends post-region operations to build the run order
 * for a program/verify or read job. It relies on Init having run first, because it dereferences
 * Parameters and indexes the lists that Init fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using Newtonsoft.Json;
using Debug = System.Diagnostics.Debug;
using System.Linq;
using System.Collections.ObjectModel;

namespace MelmeTro.AlgoS70FL01GS
{

    public partial class AlgoS70FL01GS : BaseAlgo, IDriverOperationQueue
    {
        #region Constructor and Settings Variables
        
        /// <summary>
        /// Created in Init and added to MemoryRegions right after Flash, so the queue builder
        /// reaches it as region 1.
        /// </summary>
        public AlgoS70FL01GSSsr SecureSiliconRegionDie0;

        /// <summary>
        /// Added to MemoryRegions after the die 0 region, so the queue builder reaches it as region
        /// 2.
        /// </summary>
        public AlgoS70FL01GSSsr SecureSiliconRegionDie1;

        /// <summary>
        /// Built once in Init from the algorithm's own properties and handed to every region and
        /// operation. ConstructOperationQueue writes JobOperation into this same object before it
        /// queues anything.
        /// </summary>
        public AlgoS70FL01GSAlgorithmSettings Parameters;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoS70FL01GS()
        {
            Name = "Spansion Support";
            DriverFeature = "Status,Configuration,Password,Data Learning, ASP Registers, Advanced Sector Protection";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;
            Version = 3;
            AlgoFlavor = 0;
            DeviceId = 35506;
            MemorySize = "1-GBit";
            DeviceMenuName = "S70FL01GSAGBHIC1";
            // A comma-separated list that Init turns into PartNames with
            // CreatePartNamesListFromPartNamesString.
            PartNamesString =
                "S70FL01GSAGBHIC1,S70FL01GSAGBHVC1,S70FL01GSAGBHAC1,S70FL01GSAGBHBC1,S70FL01GSAGBHMC1,S70FL01GSDPBHIC1,S70FL01GSDPBHVC1,S70FL01GSDSBHIC1,S70FL01GSDSBHVC1,S70FL01GSDSBHAC1,S70FL01GSDSBHBC1,S70FL01GSDSBHMC1";
            Manufacturer = ManufacturerList.Spansion;
            DevicePackage = "BGA24";
            // Parsed in Init by CreateAdapterListFromAdapterString into AdapterIds.
            AdapterListString = "110124";
            HasResetPin = true;
            // With the 512-byte PageSize set below, 262144 pages × 512 = 134,217,728 bytes, which
            // is 1 Gbit. Init gives half to each die: 131072 pages.
            NumUserPages = 262144L;
            // Init passes this array to Parameters.ChipId.
            ChipId = new byte[3] { 1,2,32 };
            // Init reads this value when it builds the two pre-region status/config operations, so
            // a value set after Init does not reach them.
            ConfigReg1OtpMask = 0x28; // Default Config Register 1 OTP Bits : 3 and 5
            IoVoltage = VoltageLevel.VoltageLevel330;

            // Computed once from the four values assigned above, so it must stay after them and
            // does not follow later changes to them.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor); //Calculated from Version, DeviceId, AlgoTypeVersion & AlgoFlavor

            // Also used below to size the per-die PPB count and in Init for Parameters.PageSize.
            PageSize = 512;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.ClockFrequency9;
            // The help text is built in three parts. The middle part is computed so that the PPB
            // count it shows follows the memory size and sector layout.
            FootNotes = "Device Register description:\r\n" +
                "Status Register 1:\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                "   7         Status Reg Write Disable(SRWD)  0: No Protection(Default), 1: Locks state of SRWD, BP, and Configuration Register-1 bits\r\n" +
                "   6         Programming Error               (Default 0) Read Only\r\n" +
                "   5         Erase Error                     (Default 0) Read Only\r\n" +
                "  4-2        BP[2:0]                         (Default 000) See Protected Area table\r\n" +
                "   1         Write Enable Latch              (Default 0) Read Only\r\n" +
                "   0         Write In Progress               (Default 0) Read Only\r\n" +
                "\r\n" +
                "Configuration Register 1:\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                "  7-6        LC[1:0] Latency Code            (Default 00) See Latency Code Tables\r\n" +
                "   5         BP Start (TBPROT)               0: BP starts at top(Default), 1: BP starts at bottom(OTP)\r\n" +
                "   4         Reserved for future use         (Default 0) Reserved\r\n" +
                "   3         BP Non-Volatile (BPNV)          0: BP is Non-Volatile(Default), 1: BP is Volatile(OTP)\r\n" +
                "   2         Reserved for future use         (Default 0) Reserved\r\n" +
                "   1         Quad I/O Mode                   0: Disabled(Default), 1: Enabled\r\n" +
                "\r\n" +
                "AutoBoot Register\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                " 31-9        AutoBoot Start Address\r\n" +
                "  8-1        AutoBoot Start Delay\r\n" +
                "   0         AutoBoot Enable                 0: Disabled(default), 1: Enabled\r\n" +
                "\r\n" +
                "Advanced Sector Protection Register:\r\n" +
                "  Bit        Name                            Settings:\r\n" +
                " 15-3        Reserved for future use         (Default 1) Reserved(OTP)\r\n" +
                "   2         Password Protection Mode        0: Enabled(OTP), 1: Disabled(Default)\r\n" +
                "   1         Persistent Protection Mode      0: Enabled(OTP), 1: Disabled(Default)\r\n" +
                "   0         Reserved for future use         (Default 1) Reserved(OTP)\r\n" +
                "\r\n" +
                "Data Learning Register\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                "  7-0        Data Learning Pattern (NVDLP)   Data Learning Pattern(OTP)\r\n" +
                "\r\n" +
                "Password Register:\r\n" +
                "  Bit        Name                            Settings:    \r\n" +
                " 63-0        64 bit hidden password          64-bit Password (OTP)\r\n" +
                "\r\n" +
                "1024-byte OTP Address Space (Secure Silicon Region):\r\n" +
                "    The OTP address space is divided into 32, individually lockable, 32-byte regions, indexed (31-0).\r\n" +
                "    Regions 31-1 are blank when shipped from the factory and function as 32-byte, lockable OTP areas.\r\n" +
                "    Region 0 however contains a 128 bit random number and the lock bits for regions (31-0).\r\n" +
                "    The lowest 16 bytes in region 0 (address 0xF - 0x0) contain a 128 bit random number programmed by Cypress.\r\n" +
                "    The next 4 bytes in region 0 (address 0x13 - 0x10) are the Lock bits for OTP regions 31-0.\r\n" +
                "    The remaining 12 bytes in region 0 (address 0x1F - 0x14) are (Reserved for future use).\r\n" +
                "    Only the 4 Lock bytes in region 0 (address 0x13 - 0x10) can be programmed, any other data provided for region 0 will be ignored.\r\n" +
                "\r\n" +
                "TBPROT:\r\n" +
                "The desired state of the TBPROT bit must be selected during the initial configuration of the device,\r\n" +
                "before the first program or erase operation on the main flash array. \r\n" +
                "The TBPROT bit must not be programmed after programming or erasing is done in the main flash array. \r\n" +
                "\r\n" +
                "Advanced Sector Protection:\r\n" +
                "    In the devices default state a Persistent Protection bit register is assigned to each 256KB block in memory.\r\n" +
                "    PPB registers default to 0xFF\r\n" +
                "    Setting the PPB register of a sector/block to 0x00 will protect the data in that sector/block from modification.";

            // The size passed is one die's bytes: 262144 / 2 = 131072 pages, × 512 = 67,108,864
            // bytes. The division runs on the long first, so the odd-page case would truncate;
            // here the count is even. Uniform 256 KB sectors match what Init later sets for both
            // dies.
            long ppbCount = AlgoS70FL01GSPpbSettings.PpbRegistersCount(
                NumUserPages / 2 * PageSize, 
                S25XSectorStructureType.UniformSectors, 
                S25XSectorSize.Sectors256Kb);

            // The top index shown is ppbCount - 1, so for a count n the indexes run from 0 to n -
            // 1 on each die.
            FootNotes +=
                $"\r\n\r\n" +
                $"    The device has {ppbCount} PPB registers, indexed 0 - {ppbCount-1} on each die of the device";
            
            // Describes the index syntax users type for PPB selection: a single index, a low-high
            // range, or a comma-separated mix of both.
            FootNotes +=
                "\r\n" +
                "    \r\n" +
                "    To set a single PPB register, enter its index\r\n" +
                "    Example: To set PPB at index 13, enter 13\r\n" +
                "\r\n" +
                "    To set a range of PPB registers, separate the low and high register indexes with a hyphen\r\n" +
                "    Example: To set PPB at indexes 3 - 17, enter 3-17\r\n" +
                "\r\n" +
                "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\r\n" +
                "    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47\r\n" +
                "\r\n" +
                "Password Register:\r\n" +
                "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
                "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
                "If the device is in password protection mode, the correct password must be provided to unlock programming of the Persistent Protection bits.";


            // HasResetPin is set to true above, so the first list is used. The second list differs
            // only by leaving out EX17.
            if (HasResetPin)
            {
                PinResourceFilter = new[]
                {
                    "EX1 &SKIP",
                    "EX9",
                    "EX10",
                    "EX11",
                    "EX12",
                    "EX17",
                    "EX18"
                };
            }
            else
            {
                PinResourceFilter = new[]
                {
                    "EX1 &SKIP",
                    "EX9",
                    "EX10",
                    "EX11",
                    "EX12",
                    "EX18"
                };
            }

            // The data object is only created here. Init later calls its Init with the FPGA API
            // and Parameters, so it is not ready before then.
            AlgoVersioning = new AlgoVersioning("spi_V02");
            AlgoS25FData = new AlgoS70FL01GSData();

        }

        /// <summary>
        /// Get/Set AlgoS25FData field
        /// </summary>
        public AlgoS70FL01GSData AlgoS25FData { get; set; }

        /// <summary>
        /// Get/Set Flash
        /// </summary>
        public AlgoS70FL01GSFlashOperation Flash { get; set; }


        #region Algo Parameters
        /// <summary>
        /// Configuration Register 1 value (Bit: 7-0)
        /// </summary>
        [Configurable("Die 0: Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ConfigurableAfterConnect)]
        public byte ConfigReg1Die0 { get; set; }

        /// <summary>
        /// Configuration Register 1 value (Bit: 7-0)
        /// </summary>
        [Configurable("Die 1: Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ConfigurableAfterConnect)]
        public byte ConfigReg1Die1 { get; set; }

        /// <summary>
        ///  Device Password Die 0
        /// </summary>      
        [Configurable("Die 0: Device Password", ConfigurationAccess.ConfigurableAfterConnect)]
        public byte[] PasswordDie0 { get; set; }

        /// <summary>
        /// Device Password Die 1
        /// </summary>

        [Configurable("Die 1: Device Password", ConfigurationAccess.ConfigurableAfterConnect)]
        public byte[] PasswordDie1 { get; set; }

        /// <summary>
        /// Configuration Register 1 OTP Mask value (Bit: 7-0)
        /// </summary>
        [Configurable("Configuration Register OTP Mask (Bit: 7-0)", ConfigurationAccess.ConfigurableAfterConnect)]
        public byte ConfigReg1OtpMask { get; set; }
        #endregion

        /// <summary>
        /// Initializes the adapter ids, part names, and all opcodes. Creates algo parameters and operations
        /// </summary>
        public override void Init()
        {
            // Turns the adapter and part-name strings set in the constructor into lists.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The cast with "as" gives null when FpgaApi is a different runtime type. That result
            // is what most regions and operations below receive.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            // Read, Read Quad and Page Programming Quad go only to Flash. The two OTP command sets
            // go to both secure silicon regions.
            SQspiCommandParameters commandRead = new SQspiCommandParameters("Read", 19, 1, 1, 1, 4, 0, 0);
            SQspiCommandParameters commandReadQuad = new SQspiCommandParameters("Read Quad", 108, 1, 1, 4, 4, 0, 8);
            SQspiCommandParameters commandPageProgramming = new SQspiCommandParameters("Page Programming Quad", 52, 1, 1, 4, 4, 0, 0, 5, 6, 252, 0, 191);
            SQspiCommandParameters commandReadOTP = new SQspiCommandParameters("Read OTP 3 Byte Addressing", 75, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters commandWriteOTP = new SQspiCommandParameters("Write OTP 3 Byte Addressing", 66, 1, 1, 1, 3, 0, 0, 5, 6, 252, 0, 191);

            // Copies the algorithm's current values, so later changes to PageSize and similar
            // properties do not reach the operations. NumUserPagePerDie is 262144 / 2 = 131072.
            // StatusRegisterMask 0x9C (1001 1100) covers bits 7 and 4-2, which are SRWD and
            // BP[2:0] in the help text. ConfigurationRegisterMask 0xEA (1110 1010) covers bits
            // 7-6, 5, 3 and 1: latency code, TBPROT, BPNV and Quad.
            Parameters = new AlgoS70FL01GSAlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,                            // Page size in bytes
                NumUserPages = NumUserPages,                    // Number of pages for MUT
                NumUserPagePerDie = (uint)(NumUserPages / 2),   // Number of pages per die
                
                ClockSpeed = ClockSpeed,                        // Clock Frequency
                DataWidth = DataWidth,                          // Data Width
                DataMode = DataMode,                            // Data mode type
                IoVoltage = IoVoltage,                          // IO Voltage

                InitTimeoutMs = InitTimeoutMs,                  // Timeout to wait for AlgosInit to complete, in ms
                BusyTimeoutMs = BusyTimeoutMs,                  // Timeout to wait for AlgoReady, in ms
                EraseTimeoutMs = EraseTimeoutMs,                // Timeout to wait for EraseDone, in ms

                ChipId = ChipId,                                // Byte size array for ChipId
                
                BlankState = BlankState,                        // Blank state for Log Normalization

                OtpPageSize = 32,                               // The page size for OTP
                
                StatusRegisterMask = 0x9C,                      // Bits of Status Register that option file can set

                ConfigurationRegisterMask = 0xEA,               // Bits of Configuration Register that option file can set

                Support4ByteAddressing = false,                 // Supports 4 Address Byte Read Address and Program commands
                
                SectorSetupDie0 = S25XSectorStructureType.UniformSectors,
                SectorSetupDie1 = S25XSectorStructureType.UniformSectors,
                SectorSizeDie0 = S25XSectorSize.Sectors256Kb,
                SectorSizeDie1 = S25XSectorSize.Sectors256Kb,
            };
            // Must follow the creation of Parameters, which it receives. It is passed FpgaApi
            // rather than the cast FpgaApiV04.
            AlgoS25FData.Init(FpgaApi, Parameters);

            // This dictionary goes only to Flash. The secure silicon regions share a separate,
            // empty one.
            IDictionary<string, string> memoryParams = new Dictionary<string, string>();
            memoryParams.Add("MaxSubRangeSize", (8388608).ToString()); //8MB sub-ranges

            // Flash spans all 262144 pages across both dies, not one die.
            Flash = new AlgoS70FL01GSFlashOperation(
                "Flash",
                NumUserPages,
                memoryParams,
                FpgaApiV04,
                Parameters,
                commandRead,
                commandReadQuad,
                commandPageProgramming);

            // Added first, so the queue builder refers to it as region 0 when it blank checks and
            // erases. This holds only while it is the first region in MemoryRegions.
            MemoryRegions.Add(Flash);

            // One empty dictionary is shared by both secure silicon regions.
            IDictionary<string, string> memoryParamsOtpRegion = new Dictionary<string, string>();

            //BGA package is the only package option, so this ssr region is only BGA specific.
            //BGA package for Cypress Firm and Spansion Firm are both dual-die devices
            SecureSiliconRegionDie0 = new AlgoS70FL01GSSsr("Secure Silicon Region Die 0", 32, DieIndex.DIE_INDEX0, memoryParamsOtpRegion, FpgaApiV04, Parameters, commandReadOTP, commandWriteOTP, 0xFF);
            // Die 0 is added before die 1, which makes them regions 1 and 2 in that order.
            MemoryRegions.Add(SecureSiliconRegionDie0);
            SecureSiliconRegionDie1 = new AlgoS70FL01GSSsr("Secure Silicon Region Die 1", 32, DieIndex.DIE_INDEX1, memoryParamsOtpRegion, FpgaApiV04, Parameters, commandReadOTP, commandWriteOTP, 0xFF);
            MemoryRegions.Add(SecureSiliconRegionDie1);

            // Power-up and power-down share the same Parameters object as the regions.
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            
            // ConstructOperationQueue picks these by position. Positions 0 and 1 are the ID checks
            // for die 0 and die 1, 2 and 3 are the unique ID reads, 4 and 5 are the PPB
            // unlock/clear, and 6 and 7 are status/config. Inserting or reordering entries changes
            // what each job runs.
            PreRegionOperations.Add(new AlgoS70FL01GSIdCheckOperation(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PreRegionOperations.Add(new AlgoS70FL01GSIdCheckOperation(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            // CollectDeviceInfo later reads UniqueId and UniqueIdDie1 from Parameters.
            PreRegionOperations.Add(new AlgoS70FL01GSReadUniqueId(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PreRegionOperations.Add(new AlgoS70FL01GSReadUniqueId(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            // These get the shared data object, as do the status/config operations and the SSR
            // lock-bit operations.
            PreRegionOperations.Add(new AlgoS70FL01GSUnlockAndClearPPB(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX0));
            PreRegionOperations.Add(new AlgoS70FL01GSUnlockAndClearPPB(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX1));

            // The current ConfigReg1OtpMask is passed by value here. The same call, with only the
            // die changed, is repeated for die 1.
            PreRegionOperations.Add(new AlgoS70FL01GSPreRegionStatusAndConfig(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX0, ConfigReg1OtpMask, 0, 2));

            PreRegionOperations.Add(new AlgoS70FL01GSPreRegionStatusAndConfig(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX1, ConfigReg1OtpMask, 0, 2));

            // Post-region operations are queued in list order, so all seven die 0 steps come
            // before the seven die 1 steps. Within each die, SSR lock bits come first and the auto
            // boot register last.
            PostRegionOperations.Add(new AlgoS70FL01GSSsrLockBits(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX0));
            PostRegionOperations.Add(new AlgoS70FL01GSPostRegionStatusAndConfig(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0, AlgoS25FData, /*writeStatus: */0x00, /*writeConfig: */ 0x00));
            PostRegionOperations.Add(new AlgoS70FL01GSPpbSettings(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PostRegionOperations.Add(new AlgoS70FL01GSDataLearningRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0, 0x00));
            PostRegionOperations.Add(new AlgoS70FL01GSPasswordRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PostRegionOperations.Add(new AlgoS70FL01GSAspRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PostRegionOperations.Add(new AlgoS70FL01GSAutoBootRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PostRegionOperations.Add(new AlgoS70FL01GSSsrLockBits(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX1));
            PostRegionOperations.Add(new AlgoS70FL01GSPostRegionStatusAndConfig(FpgaApi, Parameters, DieIndex.DIE_INDEX1, AlgoS25FData, /*writeStatus: */0x00, /*writeConfig: */ 0x00));
            PostRegionOperations.Add(new AlgoS70FL01GSPpbSettings(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            PostRegionOperations.Add(new AlgoS70FL01GSDataLearningRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1, 0x00));
            PostRegionOperations.Add(new AlgoS70FL01GSPasswordRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            PostRegionOperations.Add(new AlgoS70FL01GSAspRegister(FpgaApi, Parameters, DieIndex.DIE_INDEX1));
            PostRegionOperations.Add(new AlgoS70FL01GSAutoBootRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));

            // Queued by ConstructOperationQueue only for job types 1 and 3, and for job type 4
            // when region 0 is enabled.
            EraseOperation = new AlgoS70FL01GSErase(FpgaApiV04, Parameters);

        }

        /// <summary>
        /// Creates a Json string of Unique_ID and Firmware_Revision_Info
        /// </summary>
        /// <returns> Json string for selected device </returns>
        public override string CollectDeviceInfo()
        {
            // Each die's unique ID buffer is turned into a string with an empty prefix. The JSON
            // then has Unique_ID holding a Die0 and a Die1 entry, plus Firmware_Revision_Info.
            string uniqueIdDie0 = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            string uniqueIdDie1 = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueIdDie1);
            var uniqueId = new
            {
                Die0 = uniqueIdDie0,
                Die1 = uniqueIdDie1,
            };
            // An empty anonymous object serializes as {}, so the Firmware_Revision_Info key is
            // always present but empty.
            var firmwareRevisionInfo = new { };

            return JsonConvert.SerializeObject(new
            {
                Unique_ID = uniqueId,
                Firmware_Revision_Info = firmwareRevisionInfo,
            });
        }

        /// <summary>
        /// Builds the queue of driver operations for the requested execution flow
        /// </summary>
        /// <param name="type">The execution flow</param>
        /// <param name="enabledRegions">Indexes of the enabled memory regions</param>
        /// <returns>The queue of driver operations</returns>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // A new queue is built on each call, so earlier calls leave no state in it. The only
            // shared state touched is Parameters.JobOperation.
            Queue<DriverOperation> driverOperations = new Queue<DriverOperation>();

            //job type
            var jobProcess = Convert.ToInt32(JobProcessEnum); //job = 0, verify = 1

            // Flow types other than program/verify and read queue no pre-region or region steps,
            // only the enabled post-region operations.
            if (type == ExecutionFlowType.ProgramVerifyFlow)
            {
                // A JobProcessEnum value of 0 maps to Program, and any other value maps to Verify.
                Parameters.JobOperation = jobProcess == 0 ? JobOperation.Program : JobOperation.Verify;
                // The numbers compared below are the integer values of JobBceProcessEnum. Each
                // value from 1 to 4 queues a different set of blank check and erase steps.
                int jobType = Convert.ToInt32(JobBceProcessEnum);

                // ID checks and unique ID reads for both dies are queued for both Program and
                // Verify jobs.
                driverOperations.Enqueue(new
                DriverOperation(DriverOperationType.Run,
                    PreRegionOperations[0]));
                driverOperations.Enqueue(new
                DriverOperation(DriverOperationType.Run,
                    PreRegionOperations[1]));
                driverOperations.Enqueue(new
                DriverOperation(DriverOperationType.Run,
                    PreRegionOperations[2]));
                driverOperations.Enqueue(new
                DriverOperation(DriverOperationType.Run,
                    PreRegionOperations[3]));
                // PPB unlock/clear and status/config for both dies run only when programming,
                // never for a verify-only job.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.Run,
                        PreRegionOperations[4]));

                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.Run,
                        PreRegionOperations[5]));

                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.Run,
                        PreRegionOperations[6]));

                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.Run,
                        PreRegionOperations[7]));
                }

                // Regions 1 and 2 are the two secure silicon regions, which are blank checked here
                // for job types 2, 3 and 4.
                if (jobType == 4 || jobType == 3 || jobType == 2)//Blank Check, Erase, or Erase & Program (3) and (2) 
                {
                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.BlankCheck,
                        null, new int[2] { 1, 2 }));
                }
                // For job type 4, the flash region is reported blank or not before the erase, only
                // when it is enabled.
                if (jobType == 4 && enabledRegions != null && enabledRegions.Contains<int>(0))
                {
                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.BlankCheckBeforeErase,
                        null, new int[1] { 0 }));
                }
                // Job 1 queues only Erase. Job 3 queues SSR blank check, Erase, then flash blank
                // check. Job 4 with region 0 enabled queues SSR blank check, blank check before
                // erase, Erase, then flash blank check. Job 4 without region 0 skips both the
                // pre-erase check and Erase. Job 2 queues only the two blank checks.
                if (((jobType == 4 && enabledRegions != null && enabledRegions.Contains<int>(0)) ||
                      jobType == 3) ||
                      jobType == 1)//Program, Erase or Erase & Program
                {
                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.Erase,
                       EraseOperation));
                }

                // The flash region is blank checked after the erase step, so it checks the erased state.
                if (jobType == 4 || jobType == 3 || jobType == 2) //Erase, Erase & Program, or Blank Check
                {
                    // For job type 2, and for job type 4 without region 0, no erase comes before
                    // this step, so it checks the flash as found.
                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.BlankCheck,
                        null, new int[1] { 0 }));
                }

                // When enabledRegions is null or empty, no program or verify step is queued and,
                // unlike the read flow, no exception is thrown.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (Parameters.JobOperation)
                    {
                        case JobOperation.Program:
                            // Program is always followed by Verify over the same regions.
                            driverOperations.Enqueue(new
                            DriverOperation(DriverOperationType.Program,
                                null, enabledRegions));
                            
                            driverOperations.Enqueue(new
                            DriverOperation(DriverOperationType.Verify,
                                null, enabledRegions));
                            break;

                        // Verify-only jobs read back the enabled regions without programming them.
                        case JobOperation.Verify:
                            driverOperations.Enqueue(new
                            DriverOperation(DriverOperationType.Verify,
                                null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ReadFlow)
            {
                // The read flow overwrites any JobOperation left from an earlier program/verify
                // call.
                Parameters.JobOperation = JobOperation.Read;

                // Only the two ID checks run before reading. Unique ID reads, PPB unlock and
                // status/config are not queued here.
                driverOperations.Enqueue(new
                DriverOperation(DriverOperationType.Run,
                    PreRegionOperations[0]));
                driverOperations.Enqueue(new
                DriverOperation(DriverOperationType.Run,
                    PreRegionOperations[1]));

                // Passing no regions raises ProtectViperProtocolFail, so a read job never reaches
                // the driver with an empty region list.
                if (enabledRegions != null && enabledRegions.Length > 0)
                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.Read,
                        null, enabledRegions));
                else //avoid implicitly adding all regions into an enabled state
                    throw new ViperException(ErrorCodes.ProtectViperProtocolFail, "ConstructOperationQueue has been called without a region enabled.");
            }

            // For the read flow, every post-region operation is queued regardless of its Enabled
            // flag. For the other flows, only enabled ones are queued.
            foreach (IOperation postRegionOperation in PostRegionOperations)
            {
                if (postRegionOperation.Enabled || type == ExecutionFlowType.ReadFlow)
                {
                    driverOperations.Enqueue(new
                    DriverOperation(DriverOperationType.Run,
                        postRegionOperation));
                }
            }

            return driverOperations;
        }

        /// <summary>
        /// Function is used to validate user input
        /// Pass in the error collection container from viper.
        /// Ensure you add all validation errors to Errors collection.
        /// </summary>
        /// <returns></returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // JobProcessEnum value 1 is treated as a verify-only job, as in
            // ConstructOperationQueue.
            var jobType = Convert.ToInt32(JobBceProcessEnum);
            if (Convert.ToInt32(JobProcessEnum) == 1)
            {
                // Job types 1, 3 and 4 are the ones that can queue an Erase. The check does not
                // look at enabled regions, so job type 4 warns even when region 0 would not be
                // erased.
                if (jobType == 3 || jobType == 1 || jobType == 4)
                {
                    errors.Add(new DriverValidationError(200,
                       "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }
            // The result comes from ValidateOperations, which receives the same errors collection,
            // including any warning added above.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }

    /// <summary>Address Mapping of Lock bytes.  Note this class is not a full list of Address sets for the OTP registers.</summary>
    internal class LockByteAddress
    {
        /// <summary>
        /// These four addresses match the lock bytes for OTP regions 31-0 at 0x10 to 0x13 in region
        /// 0, as described in the help text.
        /// </summary>
        public const byte LOCK_BYTE_ADDRESS0_X10 = 0x10;
        public const byte LOCK_BYTE_ADDRESS0_X11 = 0x11;
        public const byte LOCK_BYTE_ADDRESS0_X12 = 0x12;
        public const byte LOCK_BYTE_ADDRESS0_X13 = 0x13;
    }
}
