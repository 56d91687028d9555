/*
 * Describes a 128-Mbit serial NOR flash part on top of the 512S algo class and assembles the
 * operations that program it. The constructor fills in identity, geometry and register defaults,
 * where 65536 pages of 256 bytes make 16,777,216 bytes. It also builds the footnote text,
 * including PPB counts from AlgoS25FL127SPpbSettings. Init turns these values into one
 * AlgoS25FL127SAlgorithmSettings object and hands it, with FpgaApi, to every region and operation
 * it creates, so they share state such as JobOperation and UniqueId. ConstructOperationQueue then
 * picks operations by list position, so Init must run before it and the order of the Add calls
 * matters.
 */
namespace MelmeTro.AlgoS25FS127S
{
    // Note :  In Xpi and Algo context a "Sector" is referred to as a "Block" since erase sizes of 4K, 64K or 256K
    //         In other contexts (devices/driver code) the term "Block" refers to Sectors of 4K, Blocks of 32K and Parameter Blocks of 64K
    //
    //         The driver operations does the following;
    //         AlgoS25FL512SIdCheckOperation()
    //         AlgoS25FL512SReadUniqueId()
    //         AlgoS25FL512SUnlockAndClearPPB()
    //         AlgoS25FL127SPreRegionStatusAndConfig()
    //         AlgoS25FL512SSsrLockBits()
    //         AlgoS25FL127SPostRegionStatusAndConfig()
    //         AlgoS25FL127SPpbSettings()
    //         AlgoS25FL512SPasswordRegister()
    //         AlgoS25FL512SAspRegister()
    //         AlgoS25FL512SAutoBootRegister()
    //         AlgoS25FL127SErase()
    //
    //          AlgoS25FL512S Advanced SectorProtection
    //


    using AlgoFoundation;
    using AlgoApi;
    using MelmeTro.AlgoS25FL512S;
    using AlgoDioBase.StdOperations;
    using DataIO.Viper.DriverBase;
    using AlgoDioBase;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System;
    using ViperExceptions;

    /// <summary>
    /// Inherits the 512S algo class and uses several of its operation types unchanged. It adds the
    /// 127S geometry, the Status Register 2 and AutoBoot settings, a hybrid-sector erase and its
    /// own queue rules. Parameters stays null until Init assigns it, and both CollectDeviceInfo and
    /// ConstructOperationQueue dereference it.
    /// </summary>
    public class AlgoS25FL127S : MelmeTro.AlgoS25FL512S.AlgoS25FL512S
    {

        // control parameters; determined at runtime
        public AlgoS25FL127SAlgorithmSettings Parameters;

        /// <summary>
        /// Sets descriptive and default values only; regions and operations are created in Init.
        /// Values set here, such as NumUserPages and PageSize, reach the operations only after Init
        /// assigns them into Parameters.
        /// </summary>
        public AlgoS25FL127S()
        {

            // algo identification
            Name = "Spansion Support";
            DriverFeature = "Status,Status2,Configuration,Password,Data Learning, ASP Registers, Advanced Sector Protection";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;
            Version = 0;
            // Flavor of zero is an automatic setting reserved for the Viper GUI
            // Default flavorn of 0x01 is an expidited erase algo and is only run at the start of a set of device programming on site
            // All other flavor control settings are assigned when an expidited erase is not desired
            AlgoFlavor = 0;
            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor feed CalculateDriverId a few lines
            // below, so all four must be assigned before that call.
            DeviceId = 40164;
            MemorySize = "128-MBit";
            DeviceMenuName = "S25FL127SABBHIC0";
            PartNamesString = "S25FL127SABBHIC0,S25FL127SABBHVC0,S25FL127SABBHAC0,S25FL127SABBHBC0";
            DevicePackage = "BGA24";
            AdapterListString = "110119";
            Manufacturer = ManufacturerList.Spansion;
            // device overhead
            NumUserPages = 65536L;                  // number of user area pages
            // Init assigns this to Parameters.ChipId, and Parameters is what the ID check
            // operation receives.
            ChipId = new byte[] { 0x01, 0x20, 0x18 };
            PageSize = 256L;                        // size of user programmable page in counts

            // electrical properties
            IoVoltage = VoltageLevel.SW33;

            // integration
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;       // initial timeout setting for hardware interface
            BusyTimeoutMs = 500;        // timeout for polling device for busy bit state in registers, etc
            ClockSpeed = ClockFrequency.FIXED_12MHZ;

            // configuration control
            StatusReg = 0;
            StatusReg2 = 0;
            ConfigReg1 = 0;

            // Text behind the "See Notes" hint on the register properties; the PPB counts and the
            // index entry syntax are appended after this literal.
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
                        "Status Register 2:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "   7         Block Erase Size                0: 64 KB Erase(Default), 1: 256 KB Erase (Uniform sectors)(OTP)\r\n" +
                        "   6         Page Buffer Wrap                0: Wrap at 256B(Default) 1: Wrap at 512B(OTP)\r\n" +
                        "   5         IO3 Reset                       0: IO3 alternate function is HOLD#. 1: IO3 alternate function is RESET#.(OTP)\r\n" +
                        "  4-2        RFU Reserved                    (Default 000) Reserved for Future Use\r\n" +
                        "   1         Erase Suspend                   (Default 0) Read Only\r\n" +
                        "   0         Program Suspend                 (Default 0) Read Only\r\n" +
                        "\r\n" +
                        "Configuration Register 1:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "  7-6        LC[1:0] Latency Code            (Default 00) See Latency Code Tables\r\n" +
                        "   5         BP Start (TBPROT)               0: BP starts at top(Default), 1: BP starts at bottom(OTP)\r\n" +
                        "   4         Reserved for future use         (Default 0) Reserved\r\n" +
                        "   3         BP Non-Volatile (BPNV)          0: BP is Non-Volatile(Default), 1: BP is Volatile(OTP)\r\n" +
                        "   2         Pram sector Location (TBPRAM)   0: 4Kb sectors at bottom(Default), 1: 4Kb sectors at top(OTP)\r\n" +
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
                        "TBPROT,TBPARM & Block Erase Size:\r\n" +
                        "The desired state of the TBPROT,TBPARM & Block Erase Size bits must be selected during the initial configuration of the device,\r\n" +
                        "before the first program or erase operation on the main flash array. \r\n" +
                        "The TBPROT,TBPARM & Block Erase Size bits must not be programmed after programming or erasing is done in the main flash array. \r\n" +
                        "TBPARM (CR[2]) becomes RFU when Uniform Sector Mode is selected (SR2[7] = 1) and attempts to change its value will fail\r\n" +
                        "\r\n" +
                        "Advanced Sector Protection:\r\n" +
                        "    Once the Advanced sector protection register has been programmed in anyway (a protection mode has been selected) the following\r\n" +
                        "    OTP bits are permanently locked and attempts programming the OTP bits will fail.\r\n" +
                        "\r\n" +
                        "    SR2[7:5] - Status Register 2 OTP bits 7 - 5\r\n" +
                        "    ASPR - Advanced Sector Protection Register\r\n" +
                        "    PASS - Password Register\r\n" +
                        "\r\n" +
                        "    In the devices default state a Persistent Protection bit register is assigned to each 64KB block in memory with the exception of the BOTTOM\r\n" +
                        "    64KB's which is divided into 16 4KB sectors.\r\n" +
                        "    \r\n" +
                        "    If the TBPARM bit is set to 0 then a Persistent Protection bit register is assigned to each 64KB block in memory with the exception of the TOP\r\n" +
                        "    64KB which is divided into 16 4KB sectors.\r\n" +
                        "\r\n" +
                        "    The parameter sector can also be removed by setting the Block Erase Size to Uniform 256KB Sectors (SR2[7] = 1).\r\n" +
                        "\r\n" +
                        "    PPB registers default to 0xFF\r\n" +
                        "    Setting the PPB register of a sector/block to 0x00 will protect the data in that sector/block from modification.";


            // Counts PPB registers from the total array size in bytes, 65536 × 256 = 16,777,216,
            // for the default bottom-hybrid 64KB layout. The text shows the last index as regCount
            // - 1 because indexes start at 0.
            long regCount = AlgoS25FL127SPpbSettings.PpbRegistersCount(NumUserPages * PageSize, S25XSectorStructureType.BottomHybridConfiguration, S25XSectorSize.Sectors64Kb);
            FootNotes += "\r\n\r\n" +
            "    With 64KB sectors the device has " + regCount + " PPB registers, indexed 0 - " + (regCount - 1);

            // Same size with the uniform 256KB layout, so the notes list both counts whichever
            // erase size the user picks.
            regCount = AlgoS25FL127SPpbSettings.PpbRegistersCount(NumUserPages * PageSize, S25XSectorStructureType.UniformSectors, S25XSectorSize.Sectors256Kb);
            FootNotes += "\r\n\r\n" +
            "    With 256KB sectors the device has " + regCount + " PPB registers, indexed 0 - " + (regCount - 1);


            // Describes the accepted PPB index syntax: a single index, a hyphenated low-high
            // range, or a comma-separated mix of both.
            FootNotes += "\r\n\r\n" +
            "    To set a single PPB register, enter its index\r\n" +
            "    Example: To set PPB at index 13, enter 13\r\n\r\n" +
            "    To set a range of PPB registers, separate the low and high register indexes with a hyphen\r\n" +
            "    Example: To set PPB at indexes 3 - 17, enter 3-17\r\n\r\n" +
            "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\r\n" +
            "    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            // Set the values to be filtered out from Predefined Resource List
            PinResourceFilter = new[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
            // Created here rather than in Init because Init calls AlgoS25FData.Init and then hands
            // this same instance to both the pre- and post-region status and configuration
            // operations, which therefore share it.
            AlgoS25FData= new AlgoS25FL127SData();
        }

        public AlgoS25FL127SData AlgoS25FData { get; set; }


        /// <summary>
        /// Public hex-entry value that the constructor starts at 0. Init sets StatusRegisterMask to
        /// 0x9C, which keeps bits 7 and 4-2, the SRWD and BP[2:0] bits in the footnotes.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.Public,
            "See Notes for more info... ", ConfigurationPresentation.AsciiHexBox)]
        public byte StatusReg { get; set; }

        /// <summary>
        /// Init sets StatusRegister2Mask to 0xE0, which keeps bits 7-5. The footnotes list these as
        /// the OTP bits for erase size, page buffer wrap and IO3 reset.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.Configurable("Status Register 2 (Bit: 7-0)", ConfigurationAccess.Public,
            "See Notes for more info... ", ConfigurationPresentation.AsciiHexBox)]
        public byte StatusReg2 { get; set; }

        /// <summary>
        /// Init sets ConfigurationRegisterMask to 0xEE, which keeps bits 7-5 and 3-1 and leaves out
        /// reserved bit 4 and bit 0.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.Configurable("Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.Public,
            "See Notes for more info... ", ConfigurationPresentation.AsciiHexBox)]
        public  byte ConfigReg1 { get; set; }

        /// <summary>
        /// Must run before ConstructOperationQueue, because it creates Parameters and fills the
        /// region and operation lists that the queue indexes. It appends to MemoryRegions,
        /// PreRegionOperations and PostRegionOperations without clearing them, so the positions
        /// used later hold only if those lists start empty.
        /// </summary>
        public override void Init()
        {
            // Create adapter and part name lists
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Command descriptors for the flash and OTP regions; the two write commands take five
            // more arguments than the reads. Only the regions built below receive them.
            SQspiCommandParameters readCommand = new SQspiCommandParameters("Read", 0x13, 1, 1, 1, 4, 0, 0);

            SQspiCommandParameters quadReadCommand = new SQspiCommandParameters("Read Quad", 0x6C, 1, 1, 4, 4, 0, 8);

            SQspiCommandParameters quadWriteCommand = new SQspiCommandParameters("Page Programming Quad", 0x34, 1, 1, 4, 4, 0, 0,
                5, 6, 0xFC, 0x00, 0xBF);

            SQspiCommandParameters readOtpCommand = new SQspiCommandParameters("Read OTP 3 Byte Addressing", 0x4B, 1, 1, 1, 3, 0, 8);

            SQspiCommandParameters writeOtpCommand = new SQspiCommandParameters("Write OTP 3 Byte Addressing", 0x42, 1, 1, 1, 3, 0, 0,
                5, 6, 0xFC, 0x00, 0xBF);

            // Generate Algo control parameters from base class and those values unique to this algo
            Parameters = new AlgoS25FL127SAlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                OtpPageSize = 32L,
                StatusRegisterMask = 0x9C,
                StatusRegister2Mask = 0xE0,
                ConfigurationRegisterMask = 0xEE,
                AutoBootRegisterMask = 0xFFFFFFFF,
                Support4ByteAddressing = false,
                SectorSize = S25XSectorSize.Sectors64Kb,
                SectorSetup = S25XSectorStructureType.BottomHybridConfiguration,
            };

            // Placed after Parameters is built because it takes the settings object; the data
            // object itself already exists from the constructor.
            AlgoS25FData.Init(FpgaApi, Parameters);

            // Create Operations that need access to the control parameters
            IDictionary<string, string> regionConfig = new Dictionary<string, string>();
            // Flash region sized by NumUserPages with an empty config map, given the plain read,
            // quad read and quad program commands. It is added first, so it is region 0 when
            // MemoryRegions starts empty, and index 0 is what the erase and blank-check steps
            // target.
            Flash = new FlashOperation("Flash", NumUserPages, regionConfig, FpgaApi, Parameters,
                readCommand, quadReadCommand, quadWriteCommand);
            MemoryRegions.Add(Flash);

            IDictionary<string, string> ssrConfig = new Dictionary<string, string>();
            // Added second, so it is region 1 under the same condition; the queue blank-checks
            // index 1 before the flash.
            SecureSiliconRegion = new AlgoS25FL512SSsr("Secure Silicon Region", 32L, ssrConfig, FpgaApi, Parameters, readOtpCommand, writeOtpCommand);
            MemoryRegions.Add(SecureSiliconRegion);

            PowerUp = new PowerUpOperation(FpgaApi, Parameters);
            PowerDown = new PowerDownOperation(FpgaApi, Parameters);

            // The four pre-region Add calls fix the indexes that ConstructOperationQueue uses: 0
            // ID check, 1 unique ID read, 2 PPB unlock and clear, 3 register setup. Inserting or
            // reordering an Add here changes which operation each flow runs.
            PreRegionOperations.Add(new AlgoS25FL512SIdCheckOperation(FpgaApi, Parameters));

            PreRegionOperations.Add(new AlgoS25FL512SReadUniqueId(FpgaApi, Parameters));

            PreRegionOperations.Add(new AlgoS25FL512SUnlockAndClearPPB(FpgaApi, Parameters));

            // Set the Status and Configuration Registers and get their values
            PreRegionOperations.Add(new  AlgoS25FL127SPreRegionStatusAndConfig(FpgaApi, Parameters, AlgoS25FData, 0, 2, 0));

            // Protect the SSR
            PostRegionOperations.Add(new AlgoS25FL512SSsrLockBits(FpgaApi, Parameters));

            // Set the Status and Configuration Registers and get their values
            // User input set set to false
            // Recover command to false
            PostRegionOperations.Add(new AlgoS25FL127SPostRegionStatusAndConfig(FpgaApi, Parameters, AlgoS25FData,0,0));

            // Set PPBs
            PostRegionOperations.Add(new AlgoS25FL127SPpbSettings(FpgaApi, Parameters));

            // Set the PASSWORD REGISTER
            PostRegionOperations.Add(new  AlgoS25FL512SPasswordRegister(FpgaApi, Parameters));

            // Set the ASP Register
            PostRegionOperations.Add(new AlgoS25FL512SAspRegister(FpgaApi, Parameters));

            // Set the AutoBoot Register
            PostRegionOperations.Add(new AlgoS25FL512SAutoBootRegister(FpgaApi, Parameters));

            // Reads SectorSetup and SectorSize from Parameters. With BottomHybridConfiguration and
            // Sectors64Kb set above, it erases the bottom 64KB as 16 4KB sectors and then the
            // whole array in 64KB blocks. It sits in no operation list and is queued only through
            // the Erase step.
            EraseOperation = new AlgoS25FL127SErase(FpgaApi, Parameters);

        }

        /// <summary>
        /// Formats Parameters.UniqueId as a string and nests it in anonymous objects, so the JSON
        /// shape follows their property names:
        /// {"Version":1,"output":{"DeviceUniqueID":"..."},"UniqueId":{}}. The value is whatever
        /// UniqueId holds at call time.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // call API to get uniqe ID from device
            string DeviceUniqueID = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);

            var output = new { DeviceUniqueID };
            var UniqueId = new { };
            var JsonOutput = new { Version = 1, output, UniqueId };

            return JsonConvert.SerializeObject(JsonOutput);
        }

        /// <summary>
        /// Index 0, the ID check, is always queued first. In the program and verify flow, index 1 (unique ID) is
        /// queued for both Program and Verify, while indexes 2 and 3 (PPB unlock and register
        /// setup) are queued only for Program.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();

            // JobProcessEnum 0 means Program; every other value is treated as Verify below.
            int jobProcess = Convert.ToInt32(JobProcessEnum);

            // Queued for every flow type, including the read flow. Any other flow type gets only
            // this and the enabled post-region operations.
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));

            if (type == ExecutionFlowType.ProgramVerifyFlow)
            {
                // Stored on the shared settings so operations that run later can read which job is
                // active.
                Parameters.JobOperation = jobProcess == 0 ? JobOperation.Program : JobOperation.Verify;

                // Selects the blank-check and erase steps below. With value 4 and region 0
                // enabled, the queue gets a blank check of region 1, a blank check before erase of
                // region 0, the erase and a blank check of region 0. Value 4 without region 0
                // skips the pre-erase check and the erase. Value 3 gives blank check 1, erase,
                // blank check 0. Value 2 gives both blank checks and no erase, 1 gives the erase
                // only, and any other value adds none.
                int JobBceProcessEnum_t = Convert.ToInt32(JobBceProcessEnum);

                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2], null));
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3], null));

                    // False when enabledRegions is null, so value 4 then neither erases nor runs
                    // the pre-erase blank check.
                    bool regionZeroEnabled = enabledRegions != null && enabledRegions.Contains(0);

                    if (JobBceProcessEnum_t == 4 ||
                        JobBceProcessEnum_t == 3 ||
                        JobBceProcessEnum_t == 2) { operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new[] { 1 })); }


                    if (JobBceProcessEnum_t == 4 && regionZeroEnabled)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null, new[] { 0 }));
                    }

                    // Runs the local erase operation rather than a region step. With value 4 it
                    // needs region 0 enabled; with 3 or 1 it runs whatever regions are selected.
                    if ((JobBceProcessEnum_t == 4 && regionZeroEnabled) ||
                        JobBceProcessEnum_t == 3 ||
                        JobBceProcessEnum_t == 1)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null)); // Use local IRun to erase flash
                    }

                    // Queued after any erase, so with value 3 it checks the flash that the erase
                    // just cleared.
                    if (JobBceProcessEnum_t == 4 ||
                        JobBceProcessEnum_t == 3 ||
                        JobBceProcessEnum_t == 2) { operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new[] { 0 })); }


                }

                // Perform action on designated regions 
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Program and Verify are queued only when at least one region is enabled. With
                    // null or empty regions this flow skips them without error, whereas the read
                    // flow throws.
                    switch (Parameters.JobOperation)
                    {
                        // Program is always followed by a Verify of the same regions.
                        case JobOperation.Program:
                            // Using the regions user enabled queue operation to program region(s)
                            // Only Data is presented to to driver for programming, 
                            // all padding is applied within the region
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            // Using the regions user enabled queue operation to verify region(s)
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;

                        case JobOperation.Verify:
                            // Using the regions user enabled queue operation to verify region(s)
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ReadFlow)
            {
                // The read flow does not use pre-region operations
                Parameters.JobOperation = JobOperation.Read;

                // try direct command using the regions user enabled
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // One Read step covers all enabled regions.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    // Invalid configuration; no regions are set to enabled
                    throw new ViperException(ErrorCodes.OPERATION_FAILED, "ConstructOperationQueue has been called without a region enabled.");
                }

            }

            // This adds all the post run operations to
            // the queue regardless of the device setting made
            foreach (IRun postRegionOperation in PostRegionOperations)
            {
                // Disabled post operations are still queued for the read flow.
                if (postRegionOperation.Enabled || type == ExecutionFlowType.ReadFlow)
                {
                    // Post operations run after the region steps, in the order Init added them.
                    // The read flow queues every one even if disabled; other flows queue only
                    // enabled ones.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, postRegionOperation, null));
                }
            }
            return operationQueue;
        }

        /// <summary>
        /// Passes the pre- and post-region lists and their Set2 lists to ValidateOperations and
        /// returns its result unchanged; errors land in the caller's collection.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool operationsValid = ValidateOperations(ref errors,
                                                        // PreRegionOperations Operations
                                                        PreRegionOperations,
                                                        PreRegionOperationsSet2,
                                                        // PostRegionOperations
                                                        PostRegionOperations,
                                                        PostRegionOperationsSet2);

            return operationsValid;
        }
    }
}
