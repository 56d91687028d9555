namespace MelmeTro.AlgoS25FS512S
{
    using AlgoApi;
    using AlgoDioBase;
    using AlgoDioBase.StdOperations;
    using AlgoFoundation;
    using DataIO.Viper.DriverInterface.Driver;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ViperExceptions;

    /// <summary>
    /// Cypress S25FS512S serial NOR flash algorithm
    /// </summary>
    public partial class AlgoS25FS512S : BaseAlgo, IDriverOperationQueue
    {
        #region Fields
        /// <summary>
        /// Sets what regions will be available in the regions drop down on start page
        /// </summary>
        [MemoryRegion("Secure Silicon Region")]
        public AlgoS25FS512SSsr SecureSiliconRegion;

        /// <summary>
        /// The algorithm settings.
        /// </summary>
        public AlgoS25FS512SAlgorithmSettings Parameters;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="AlgoS25FS512S" /> class.
        /// </summary>
        public AlgoS25FS512S()
        {
            // Required Driver Properties.
            this.Name = "Cypress Support";
            this.DriverFeature = "Status,Configuration 1,2,3 and 4,Password,Data Learning, ASP Registers, Advanced Sector Protection"; 
            this.Keywords = "Serial NOR Flash";
            this.AlgoTypeVersion = 1;
            this.Version = 3;
            this.AlgoFlavor = 0;
            this.DeviceId = 0x0057B0;                // S25FS512S_INTERFACE_FLASH_FAMILY [15:4], S25FS512S_DENSITY [3:0] 
            this.MemorySize = "512-MBit";
            this.DeviceMenuName = "S25FS512SAGBHV21";
            this.PartNamesString = "S25FS512SAGBHI21,S25FS512SAGBHV21,S25FS512SAGBHA21,S25FS512SAGBHB21,S25FS512SAGBHM21,S25FS512SDSBHI21,S25FS512SDSBHV21,S25FS512SDSBHA21,S25FS512SDSBHB21,S25FS512SDSBHM21";
            this.Manufacturer = ManufacturerList.Cypress;
            this.DevicePackage = "BGA24";
            this.AdapterListString = "110119,210119";
            this.NumUserPages = 131072;
            this.ChipId = new byte[] { 0x01, 0x02, 0x20 };
            this.IoVoltage = VoltageLevel.FPGA_VOLTAGE_LEVEL_1_8_VOLT; // 1.8V ONLY
            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor. It has
            // to be computed after all four are set.
            this.DriverId = this.CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

            // Page Operation Parameters
            this.PageSize = 512;
            this.InitTimeoutMs = 3000;
            this.BusyTimeoutMs = 500;
            this.ClockSpeed = ClockFrequency.MEDIUM_SPEED_1_MHZ;

            // Maps to Device Registers, do not want to use API more than necessary in UI Code
            this.StatusReg = 0x00;
            // These defaults seed the UI values. CR2 0x08 means a read latency of 8, and CR4 0x10
            // sets WE, which disables wrap.
            this.NonVolatileConfReg1 = 0x00;
            this.NonVolatileConfReg2 = 0x08;
            this.NonVolatileConfReg3 = 0x00;
            this.NonVolatileConfReg4 = 0x10;

            // Additional Device Operation Parameters
            this.FootNotes =
            "Device Register description:\r\n" +
            "Non-volatile Status Register 1:\r\n" +
            "  Bit        Name                            Settings:    \r\n" +
            "   7         Status Reg Write Disable(SRWD)  0: No Protection(Default), 1: Locks state of SRWD, BP, and Configuration Register-1 bits\r\n" +
            "   6         Programming Error               (Default 0) Read Only\r\n" +
            "   5         Erase Error                     (Default 0) Read Only\r\n" +
            "  4-2        BP[2:0]                         (Default 000) See Protected Area table\r\n" +
            "   1         Write Enable Latch              (Default 0) Read Only\r\n" +
            "   0         Write In Progress               (Default 0) Read Only\r\n\r\n" +
            "Non-volatile Configuration Register 1:\r\n" +
            "  Bit        Name                            Settings:    \r\n" +
            "  7-6        Reserved for future use         (Default 0) Reserved\r\n" +
            "   5         BP Start (TBPROT)               0: BP starts at top(Default), 1: BP starts at bottom(OTP)\r\n" +
            "   4         Reserved for future use         (Default 0) Reserved\r\n" +
            "   3         BP Non-Volatile (BPNV)          0: BP is Non-Volatile(Default), 1: BP is Volatile(OTP)\r\n" +
            "   2         Pram sector Location (TBPRAM)   0: 4Kb sectors at bottom(Default), 1: 4Kb sectors at top(OTP)\r\n" +
            "   1         Quad I/O Mode                   0: Disabled(Default), 1: Enabled\r\n" +
            "   0         BP Lock status (FREEZE)         (Default 0) Read Only\r\n\r\n" +
            "Non-volatile Configuration Register 2:\r\n" +
            "  Bit        Name                            Settings:    \r\n" +
            "   7         Address Length (AL)             0: 4-byte address(Default), 1: 3-byte address(OTP)\r\n" +
            "   6         QPI (QA)                        0: Disabled(Default), 1: QPI Mode Enabled(OTP)\r\n" +
            "   5         IO3 Reset (IO3R)                0: Disabled(Default), 1: Enabled(OTP)\r\n" +
            "   4         Reserved for future use         (Default 0) Reserved\r\n" +
            "  3-0        Read Latency (dummy cycles)     (Default 1000, 8 cycles) See dummy cycles table...(OTP)\r\n\r\n" +
            "Non-volatile Configuration Register 3:\r\n" +
            "  Bit        Name                            Settings:    \r\n" +
            "  7-6        Reserved for future use         (Default 00) Reserved(OTP)\r\n" +
            "   5         Blank Check During Erase (BC)   0: Disabled(Default), 1: Enabled(OTP)\r\n" +
            "   4         Page Buffer Wrap (02)           0: Wrap at 256 bytes(Default), 1: Wrap at 512 bytes(OTP)\r\n" +
            "   3         4Kb Erase (20)                  0: Enabled(Default), 1: Disabled(OTP)(Uniform Sector)\r\n" +
            "   2         Clear Status / Resume (30)      0: Clear Status(Default), 1: Erase/Resume(OTP)\r\n" +
            "   1         Reserved for future use         (Default 0) Reserved(OTP)\r\n" +
            "   0         Software Reset (F0)             0: Disabled(Default), 1: Enabled(OTP)\r\n\r\n" +
            "Non-volatile Configuration Register 4:\r\n" +
            "  Bit        Name                            Settings:    \r\n" +
            "  7-5        Output Impedance                (Default 000) See output impedance table...(OTP)\r\n" +
            "   4         Wrap Enable (WE)                0: Wrap Enabled(Default), 1: Wrap Disabled(OTP)\r\n" +
            "  3-2        Reserved for future use         (Default 0) Reserved(OTP)\r\n" +
            "  1-0        Wrap Length (WL)                (Default 00) (00:8-byte wrap, 01:16-byte wrap, 10:32-byte wrap, 11:64-byte wrap)(OTP)\r\n\r\n" +
            "Advanced Sector Protection Register:\r\n" +
            "  Bit        Name                            Settings:\r\n" +
            " 15-3        Reserved for future use         (Default 1) Reserved(OTP)\r\n" +
            "   2         Password Protection Mode        0: Enabled(OTP), 1: Disabled(Default)\r\n" +
            "   1         Persistent Protection Mode      0: Enabled(OTP), 1: Disabled(Default)\r\n" +
            "   0         Reserved for future use         (Default 1) Reserved(OTP)\r\n\r\n" +
            "Data Learning Register\r\n" +
            "  Bit        Name                            Settings:    \r\n" +
            "  7-0        Data Learning Pattern (NVDLP)   Data Learning Pattern(OTP)\r\n\r\n" +
            "Password Register:\r\n" +
            "  Bit        Name                            Settings:    \r\n" +
            " 63-0        64 bit hidden password          64-bit Password (OTP)\r\n\r\n" +
            "1024-byte OTP Address Space (Secure Silicon Region):\r\n" +
            "    The OTP address space is divided into 32, individually lockable, 32-byte regions, indexed (31-0).\r\n" +
            "    Regions 31-1 are blank when shipped from the factory and function as 32-byte, lockable OTP areas.\r\n" +
            "    Region 0 however contains a 128 bit random number and the lock bits for regions (31-0).\r\n" +
            "    The lowest 16 bytes in region 0 (address 0xF - 0x0) contain a 128 bit random number programmed by Cypress.\r\n" +
            "    The next 4 bytes in region 0 (address 0x13 - 0x10) are the Lock bits for OTP regions 31-0.\r\n" +
            "    The remaining 12 bytes in region 0 (address 0x1F - 0x14) are (Reserved for future use).\r\n" +
            "    Only the 4 Lock bytes in region 0 (address 0x13 - 0x10) can be programmed, any other data provided for region 0 will be ignored.\r\n\r\n";

            this.FootNotes +=
            "TBPROT & TBPARM:\r\n" +
            "The desired state of the TBPROT & TBPARM bits must be selected during the initial configuration of the device,\r\n" +
            "before the first program or erase operation on the main flash array. \r\n" +
            "The TBPROT & TBPARM bits must not be programmed after programming or erasing is done in the main flash array. \r\n\r\n";

            this.FootNotes +=
            "Advanced Sector Protection Register:\r\n" +
            "    Once the Advanced sector protection register has been programmed in anyway (a protection mode has been selected) the following\r\n" +
            "    registers are permanently locked and attempts programming the registers will fail.\r\n\r\n" +
            "    CR1NV[5:2] - Configuration Register 1 Non-volatile - bits 5 - 2\r\n" +
            "    CR2NV - Configuration Register 2 Non-volatile\r\n" +
            "    CR3NV - Configuration Register 3 Non-volatile\r\n" +
            "    CR4NV - Configuration Register 4 Non-volatile\r\n" +
            "    ASPR - Advanced Sector Protection Register\r\n" +
            "    PASS - Password Register\r\n" +
            "    NVDLR - Non-volatile Data Learning Register\r\n\r\n" +
            "    If an attempt to change any of the registers above, after the ASP mode is selected, the operation will fail and P_ERR (SR1V[6])\r\n" +
            "    will be set to 1.\r\n\r\n";

            this.FootNotes +=
            "Advanced Sector Protection:\r\n" +
            "    In the devices default state a Persistent Protection bit register is assigned to each 256KB block in memory with the exception of the BOTTOM\r\n" +
            "    256KB's which is divided into 8 4KB sectors and 1 224KB sector.\r\n    \r\n" +
            "    If the TBPARM bit is set to 0 then a Persistent Protection bit register is assigned to each 256KB block in memory with the exception of the TOP\r\n" +
            "    256KB's which is divided into 8 4KB sectors and 1 224KB sector.\r\n\r\n" +
            "    If the device has been placed into Uniform Sector Architecture then a Persistent Protection bit register is assigned to each 256KB block in memory\r\n\r\n" +
            "    PPB registers default to 0xFF\r\n" +
            "    Setting the PPB register of a sector/block to 0x00 will protect the data in that sector/block from modification." +
            "";

            // Footnote counts come from the full array size: 131072 pages × 512 bytes = 64 MiB,
            // split into 256 KB blocks. The hybrid layout adds separate small-sector registers.
            long ppbRegisterCount = AlgoS25FS512SPpbSettings.PpbRegistersCount(this.NumUserPages * this.PageSize, S25XSectorStructureType.BottomHybridConfiguration, S25XSectorSize.Sectors256Kb);

            this.FootNotes += "\r\n\r\n" +
                "    In the default state the device has " + $"{ppbRegisterCount}" + " PPB registers, indexed 0 - " + $"{ppbRegisterCount - 1}" + "";

            // Uniform layout: 64 MiB / 256 KB = 256 PPB registers, indexed 0 to 255.
            ppbRegisterCount = AlgoS25FS512SPpbSettings.PpbRegistersCount(this.NumUserPages * this.PageSize, S25XSectorStructureType.UniformSectors, S25XSectorSize.Sectors256Kb);

            this.FootNotes += "\r\n\r\n" +
                "    If the device has been placed into Uniform Sector Architecture the device has " + $"{ppbRegisterCount}" + " PPB registers, indexed 0 - " + $"{ppbRegisterCount - 1}" + "";

            this.FootNotes +=
                "\r\n\r\n" +
                "    To set a single PPB register, enter its index\r\n" +
                "    Example: To set PPB at index 13, enter 13\r\n\r\n" +
                "    To set a range of PPB registers, separate the low and high register indexes with a hyphen\r\n" +
                "    Example: To set PPB at indexes 3 - 17, enter 3-17\r\n\r\n" +
                "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\r\n" +
                "    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            // The entries marked "&SKIP" are presumably pins the resource filter leaves out. Only
            // what the string states is certain.
            this.PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };

            this.AlgoVersioning = new AlgoVersioning("spi_V04");

            this.AlgoS25FS512SData = new AlgoS25FS512SData();
        }
        #endregion

        #region Public Members

        #region Properties

        /// <summary>
        /// Additional Device Data
        /// </summary>
        public AlgoS25FS512SData AlgoS25FS512SData { get; set; }
        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets device Password (64-bit/16-Hex)
        /// </summary>
        [Configurable("Device Password", ConfigurationAccess.WriteOnlyProtectedBySecurityLevel)]
        public byte[] Password { get; set; }

        /// <summary>
        /// Gets or sets device Status Register
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWriteProtectedBySecurityLevel, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg { get; set; }

        /// <summary>
        /// Gets or sets device Nonvolatile Config Reg 1
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWriteProtectedBySecurityLevel, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg1 { get; set; }

        /// <summary>
        /// Gets or sets device Nonvolatile Config Reg 2
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 2 (Bit: 7-0)", ConfigurationAccess.ReadWriteProtectedBySecurityLevel, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg2 { get; set; }

        /// <summary>
        /// Gets or sets device Nonvolatile Config Reg 3
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 3 (Bit: 7-0)", ConfigurationAccess.ReadWriteProtectedBySecurityLevel, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg3 { get; set; }
        
        /// <summary>
        /// Gets or sets device Nonvolatile Config Reg 4
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 4 (Bit: 7-0)", ConfigurationAccess.ReadWriteProtectedBySecurityLevel, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg4 { get; set; }
        #endregion

        #region Methods

        #region BaseAlgo Generic Functions
        /// <summary>
        /// Initializes the algorithm, called after constructor
        /// Action is where you setup your device specific operations and the order things are done.
        /// </summary>
        public override void Init()
        {
            // Parse the device strings
            // Parse the list of adapters and part strings
            this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

            // Load the FPGA API as a v04 type
            this.FpgaApiV04 = this.FpgaApi as AlgoFpgaApiv04;

            // SPI Commands
            var spiRead = new SQspiCommandParameters("Read", 0x13, 1, 1, 1, 4, 0, 0);
            // The last argument is 10 dummy cycles for quad read, while the single-line SSR read
            // below uses 8.
            var quadRead = new SQspiCommandParameters("Read Quad", 0xEC, 4, 4, 4, 4, 0, 10);
            // Page program is set up for four-line transfers with a 4-byte address. The trailing
            // bytes are passed through as the command set's status and enable opcodes.
            var pageProgram = new SQspiCommandParameters("Page Programming", 0x12, 4, 4, 4, 4, 0, 0, 0x05, 0x06, 0xFC, 0, 0xBF);
            var read4ByteAddr = new SQspiCommandParameters("Read 4 Byte Addressing", 0x4B, 1, 1, 1, 4, 0, 8);
            // The SSR uses single-line program and read (0x42/0x4B) with a 4-byte address. This is
            // why QPI is turned off before SSR work.
            var pageProgram4ByteAddr = new SQspiCommandParameters("Write 4 Byte Addressing", 0x42, 1, 1, 1, 4, 0, 0, 0x05, 0x06, 0xFC, 0, 0xBF);

            // The masks limit which bits of each register are written. For example, 0x9C on the
            // status register keeps only SRWD and BP[2:0], so the read-only WEL, WIP and error
            // bits are never written.
            this.Parameters = new AlgoS25FS512SAlgorithmSettings(this)
            {
                DutId = this.DutId,
                PageSize = this.PageSize,
                NumUserPages = this.NumUserPages,
                ClockSpeed = this.ClockSpeed,
                DataWidth = this.DataWidth,
                DataMode = this.DataMode,   // SPI Device
                IoVoltage = this.IoVoltage, // Device Voltage Level, 1.8 Volts
                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs,
                EraseTimeoutMs = this.EraseTimeoutMs,
                ChipId = this.ChipId,
                BlankState = this.BlankState,
                OtpPageSize = AlgoS25FS512SSsr.SSR_PAGE_SIZE,
                StatusRegisterMask = 0x9C,          // SRWD, BP[2:0]
                ConfigurationRegisterMask1 = 0x2E,  // TBPROT, BPNV, TBPARM, QUAD
                ConfigurationRegisterMask2 = 0xEF,  // AL, QA, IO3R, Read Latency
                ConfigurationRegisterMask3 = 0x3D,  // BC, 02, 20, 30, F0
                ConfigurationRegisterMask4 = 0xF3,  // Output Impedance, WE, WL
                InterfaceMode = S25XInterfaceMode.Spi,
                AddressLengthByte = S25XAddressLengthByte.ADDRBYTE3,
                SectorSetup = S25XSectorStructureType.BottomHybridConfiguration,
                SectorSize = S25XSectorSize.Sectors256Kb,
                SectorSizeIsVariable = false,
                Support4ByteAddressing = true,
                ProtectionMode = ProtectionType.DefaultPersistentProtection,
                OptimalVolatileRegisterSetup = new byte[] { 0x00, 0x02, 0x88, 0x30, 0x10 }
            };

            // Shared device data must be set up before the operations below are built, because
            // several of them take it in their constructors.
            this.AlgoS25FS512SData.Init(this.FpgaApiV04, this.Parameters);

            // Create all operations
            var flashParameters = new Dictionary<string, string>
            {
                ["MaxSubRangeSize"] = "8388608",
            };
            // Flash read and verify both use the quad read command, and each sub-range is capped
            // at 8388608 bytes (8 MiB).
            this.FlashCrc32 = new FlashOperationCrc32("Flash", this.NumUserPages, flashParameters, this.FpgaApiV04, this.Parameters, quadRead, quadRead, pageProgram);

            // Add flash operation to the list of available memory regions
            this.MemoryRegions.Add(this.FlashCrc32);

            var ssrParameters = new Dictionary<string, string>();
            this.SecureSiliconRegion = new AlgoS25FS512SSsr("Secure Silicon Region", AlgoS25FS512SSsr.SSR_PAGE_SIZE, ssrParameters, this.FpgaApiV04, this.Parameters, read4ByteAddr, pageProgram4ByteAddr);
            this.MemoryRegions.Add(this.SecureSiliconRegion);

            // Power control operations.
            this.PowerUp = new PowerUpOperation(this.FpgaApi, this.Parameters);
            this.PowerDown = new PowerDownOperation(this.FpgaApi, this.Parameters);

            // Pre-operations
            this.PreRegionOperations.Add(new AlgoS25FS512SIdCheckAndDeviceSetup(this.FpgaApiV04, this.Parameters, this.AlgoS25FS512SData));        // Check Id codes and setup device SPI mode
            // PreRegion indexes are fixed by insertion order. ConstructOperationQueue refers to
            // them as 0 to 5, so reordering these Add calls changes what the queue does.
            this.PreRegionOperations.Add(new AlgoS25FS512SUnlockAndClearPPB(this.FpgaApiV04, this.Parameters, this.AlgoS25FS512SData));           // Unlock PPB clear all READ ONLY PPB memory locations
            this.PreRegionOperations.Add(new AlgoS25FS512SPreRegionStatusAndConfig(this.Parameters, this.AlgoS25FS512SData));                     // Device Register setup on Status and Config Reg's
            this.PreRegionOperations.Add(new AlgoS25FS512SReadUniqueId(this.FpgaApiV04, this.Parameters));                                       // Unique ID reading
            // Index 4 enables QPI and index 5 disables it. The queue switches between them around
            // each region.
            this.PreRegionOperations.Add(new AlgoS25FS512SEnableQpiMode(this.AlgoS25FS512SData));                                                // Enable QPI Mode
            this.PreRegionOperations.Add(new AlgoS25FS512SDisableQpiMode(this.AlgoS25FS512SData));                                               // Disable QPI Mode

            // Post-Operations
            this.PostRegionOperations.Add(new AlgoS25FS512SSsrLockBits(this.FpgaApiV04, this.Parameters));                                       // Secure Silicon Region Lock Bits
            this.PostRegionOperations.Add(new AlgoS25FS512SPostRegionStatusAndConfig(this.Parameters, this.AlgoS25FS512SData));                  // Device Register setup
            this.PostRegionOperations.Add(new AlgoS25FS512SPpbSettings(this.FpgaApiV04, this.Parameters));                                       // PPB Register setup
            this.PostRegionOperations.Add(new AlgoS25FS512SDataLearningRegister(this.FpgaApiV04, this.Parameters));                             // Data Learning Register
            this.PostRegionOperations.Add(new AlgoS25FS512SPasswordRegister(this.FpgaApiV04, this.Parameters));                                 // Password Register
            // This must stay the last post operation. Writing ASP permanently locks the other
            // non-volatile registers, so any register write queued after it would fail with P_ERR.
            this.PostRegionOperations.Add(new AlgoS25FS512SAspRegister(this.FpgaApiV04, this.Parameters));                                      // Asp Protection Register Setup - Always Last

            // Erase Operation
            this.EraseOperation = new AlgoS25FS512SErase(this.FpgaApiV04, this.Parameters, this.AlgoS25FS512SData);
        }

        /// <summary>
        /// Collects the information regarding a device.
        /// </summary>
        /// <returns>A JSON representation of the device information.</returns>
        public override string CollectDeviceInfo()
        {
            // If the unique ID was never read (for example, in a read-only flow, which skips
            // PreRegion 3), the UID field reflects whatever Parameters.UniqueId holds.
            var uid = new { ID = this.FpgaApiV04.CreateStringFromBuffer(string.Empty, this.Parameters.UniqueId) };

            var AlgoSettings = new { };

            // Combine the JSON blocks.
            return JsonConvert.SerializeObject(new { UID = uid, AlgoSettings });
        }

        /// <summary>
        /// Constructs the operation queue.
        /// </summary>
        /// <param name="type">The type of execution flow.</param>
        /// <param name="enabledRegions">An array indicating the index of each enabled memory region.</param>
        /// <returns>
        /// An ordered list of operations.
        /// </returns>
        public System.Collections.Generic.Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var result = new System.Collections.Generic.Queue<DriverOperation>();

            // PreRegion Operations ----------------------------------------------------
            // Operation Types:
            // Operation type 5 - Run standard operations. - Algorithm will wait for operation to complete before moving to next

            var jobOperationIndex = Convert.ToInt32(this.JobProcessEnum);

            // Always Run PreRegion 0
            result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[0]));

            // Basic flow: PreRegion 0 (ID check and setup) is always queued first, before either
            // flow is chosen, so every queue starts by checking the chip.
            if (type == ExecutionFlowType.ProgramVerifyFlow)
            {
                // JobProcessEnum 0 selects write-then-verify; any other value sets up
                // read-and-verify only. The same index drives the program/verify switch further
                // down.
                if (jobOperationIndex == 0)
                {
                    this.Parameters.JobOperation = JobOperation.Program;
                }
                else
                {
                    this.Parameters.JobOperation = JobOperation.Verify;
                }

                // The BCE selector is used below both as raw numbers (2, 3, 4) and as
                // ProcessJobOptions values. Changing either one changes which blank-check and
                // erase steps get queued.
                var bceJobProcess = Convert.ToInt32(this.JobBceProcessEnum);             
                 
                // PreRegion Operations 1 to 4
                result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[1]));
                // PreRegion 2 writes the status and config registers. It runs after the PPB unlock
                // in 1 so register setup happens on an unlocked device.
                result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[2]));
                result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[3]));

                // Operation Type 9 - Execute Blank Check for requested regions. The SSR commands are
                // single-line, so the SSR is blank checked before QPI is enabled.
                if (bceJobProcess == 4 || bceJobProcess == 3 || bceJobProcess == 2)
                result.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, enabledRegions: new[] { 1 }));

                // QPI is enabled here, before the main flash blank check or erase. PreRegion 5 later
                // puts the device back into SPI for the SSR path.
                result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[4]));    

                // If any erase operation, Erase the device first -----------------------------------------------------

                // A chip erase is queued only when the main flash (region 0) is enabled. A
                // blank-check-erase-write job on the SSR alone never erases the array.
                if (bceJobProcess == (int)ProcessJobOptions.BlankCheckEraseWrite && enabledRegions.Contains(0))
                result.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, enabledRegions: new int[1]));

                // With blank-check-erase-write, the erase only runs when region 0 is enabled.
                // Erase-write and Erase always queue it, even when region 0 is off.
                if ((bceJobProcess == (int)ProcessJobOptions.BlankCheckEraseWrite && enabledRegions.Contains(0)) || (bceJobProcess == (int)ProcessJobOptions.EraseWrite || bceJobProcess == (int)ProcessJobOptions.Erase))
                result.Enqueue(new DriverOperation(DriverOperationType.Erase, this.EraseOperation));

                // Execute Blank Check after erase, if requested
                if (bceJobProcess == 4 || bceJobProcess == 3 || bceJobProcess == 2)
                result.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, enabledRegions: new int[1]));
                // ------------------------------------------------

                // PreRegion Operation 5, disable QPI mode
                result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[5]));

                // PreRegion Operation 4, enable QPI mode for Main Flash
                if (enabledRegions.Contains(0))
                {
                    // QPI is re-enabled only around the main flash program and verify. The
                    // matching PreRegion 5 afterwards leaves the device in SPI for whatever
                    // follows.
                    result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[4]));
                    
                    // Always addded Program into Operation Queue. Go further and add verify if job does that.
                    switch (jobOperationIndex)
                    {
                        // A write job always verifies what it just programmed.
                        case 0: // Write Only
                            result.Enqueue(new DriverOperation(DriverOperationType.Program, enabledRegions: new int[1]));
                            result.Enqueue(new DriverOperation(DriverOperationType.Verify, enabledRegions: new int[1]));
                            break;

                        // A verify-only job programs nothing, so a blank or erased part will fail
                        // this verify.
                        case 1: // Read/Verify Only
                            result.Enqueue(new DriverOperation(DriverOperationType.Verify, enabledRegions: new int[1]));
                            break;
                    }

                    // PreRegion Operation 5, disable QPI mode
                    result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[5]));
                }

                // PreRegion Operation 5, disable QPI mode for SSR
                if (enabledRegions.Contains(1))
                {
                    // The SSR commands are defined as single-line (1,1,1 widths), so the device
                    // must be out of QPI before this region is accessed.
                    result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[5]));

                    // Always addded Program into Operation Queue. Go further and add verify if job does that.
                    switch (jobOperationIndex)
                    {
                        case 0: // Write Only
                            result.Enqueue(new DriverOperation(DriverOperationType.Program, enabledRegions: new[] { 1 }));
                            result.Enqueue(new DriverOperation(DriverOperationType.Verify, enabledRegions: new[] { 1 }));
                            break;

                        case 1: // Read/Verify Only
                            result.Enqueue(new DriverOperation(DriverOperationType.Verify, enabledRegions: new[] { 1 }));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ReadFlow)
            {
                // Reads force JobOperation, which replaces the write or verify choice from any
                // earlier basic flow.
                this.Parameters.JobOperation = JobOperation.Read;

                // Always Run PreRegions 1 and 2, device setup
                result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[1]));
                // Only the PPB unlock and the register setup run before a read. The unique ID read
                // and the standalone QPI step are skipped.
                result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[2]));
                
                // PreRegion Operation
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // PreRegion Operation 4, enable QPI mode for Main Flash
                    if (enabledRegions.Contains(0))
                    {
                        // The main flash is read while QPI is on. The SSR, if enabled, is read after
                        // QPI is off, since it is accessed with single-line commands.
                        result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[4]));
                        result.Enqueue(new DriverOperation(DriverOperationType.Read, enabledRegions: new int[1]));
                        result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[5]));
                        if (enabledRegions.Contains(1))
                            result.Enqueue(new DriverOperation(DriverOperationType.Read, enabledRegions: new[] { 1 }));
                    }
                    else
                    {
                        // When the main flash is not enabled, the device is switched to SPI before
                        // the read, since the SSR is accessed with single-line commands.
                        result.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[5]));
                        result.Enqueue(new DriverOperation(DriverOperationType.Read, enabledRegions: enabledRegions));
                    }
                }
                else 
                {
                    // An empty or null region list is rejected here, so a read flow never runs
                    // post operations without a region.
                    throw new ViperException(ErrorCodes.PLGA_ILLEGAL_PARAMETER, "ConstructOperationQueue has been called without a region enabled."); 
                }
            }
            
            // PostRegion Operations ---------------------------------------------------
            // Operation Types:
            // Operation type 5 - Run standard operations. - Algorithm will wait for operation to complete before moving to next
            
            // PostRegion Operations, run if enabled or when only reading enabled regions
            foreach (var op in this.PostRegionOperations)
            {
                // During a read, every post operation runs whether or not it is enabled, so
                // register state is read back. In the basic flow, only enabled ones run.
                if (op.Enabled || type == ExecutionFlowType.ReadFlow)
                {
                    // The order follows PostRegionOperations, so the ASP register, added last in
                    // Init, is always written last. It has to be last because once ASP is set it
                    // permanently locks CR1NV[5:2], CR2NV to CR4NV, PASS and NVDLR.
                    result.Enqueue(new DriverOperation(DriverOperationType.Run, op));
                }
            }

            return result;
        }

        /// <summary>
        /// Validates the algorithm.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>
        /// True, if the object is in a valid state.
        /// </returns>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Choose a problem encoding approach:
            // ErrorCodes to signal a generic validation error resulting in an immediate load fail.
            // Warning Type Error which still loads the driver, but displays in the load log.
            

            var selectedBceSettings = (ProcessJobOptions)Convert.ToInt32(this.JobBceProcessEnum);

            // A verify-only job with an erase selected still loads, but only with a warning. The
            // erase is still queued for EraseWrite and Erase.
            if (Convert.ToInt32(this.JobProcessEnum) == 1)
            {
                if (selectedBceSettings == ProcessJobOptions.BlankCheckEraseWrite ||
                    selectedBceSettings == ProcessJobOptions.EraseWrite ||
                    selectedBceSettings == ProcessJobOptions.Erase)
                {
                    errors.Add(new DriverValidationError((int)ErrorCodes.PLGA_WARNING_CODE, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }

            // The pre and post operation sets are validated together, and any errors they find are
            // added to the same list.
            return this.ValidateOperations(ref errors, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);
        }
        #endregion

        #endregion

    }

    internal class LockByteAddress
    {
        /// <summary>
        /// These are the four region-0 SSR offsets that hold the lock bits for OTP regions 31 to 0.
        /// They are the only region-0 bytes that can be programmed.
        /// </summary>
        public const byte LOCK_BYTE_ADDRESS0_X10 = 0x10;
        public const byte LOCK_BYTE_ADDRESS0_X11 = 0x11;
        public const byte LOCK_BYTE_ADDRESS0_X12 = 0x12;
        public const byte LOCK_BYTE_ADDRESS0_X13 = 0x13;
    }

    // Register Memory Address definitions
    internal class RegisterAddress
    {
        /// <summary>
        /// There is no non-volatile status register 2 at offset 1. STATUS2 exists only in the
        /// volatile set.
        /// </summary>
        public const uint STATUS1_NV = 0x000000;             // STATUS1_NV
        public const uint CONFIG1_NV = 0x000002;             // CONFIG1_NV
        public const uint CONFIG2_NV = 0x000003;             // CONFIG2_NV
        public const uint CONFIG3_NV = 0x000004;             // CONFIG3_NV
        public const uint CONFIG4_NV = 0x000005;             // CONFIG4_NV

        /// <summary>
        /// Volatile register copies sit at 0x800000 plus the same offset as their non-volatile
        /// counterparts. For example, CONFIG2 is 0x000003 non-volatile and 0x800003 volatile.
        /// </summary>
        public const uint STATUS1_V = 0x800000;              // STATUS1_V
        public const uint STATUS2_V = 0x800001;              // STATUS2_V
        public const uint CONFIG1_V = 0x800002;              // CONFIG1_V
        public const uint CONFIG2_V = 0x800003;              // CONFIG2_V
        public const uint CONFIG3_V = 0x800004;              // CONFIG3_V
        public const uint CONFIG4_V = 0x800005;              // CONFIG4_V
    }
}
