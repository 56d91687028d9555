/*
 * Builds the driver for one 512-Mbit serial NOR flash part. The constructor fills fixed device
 * data, page geometry, timeouts and the help text shown to the user. Init builds the SPI command
 * sets and one shared settings object, then hands both to the flash and secure-silicon regions and
 * to the pre- and post-region operation lists. ConstructOperationQueue picks entries from those
 * lists, some by position, to build the ordered queue for a program/verify or read job. Init must
 * run before ConstructOperationQueue or CollectDeviceInfo, because both read Parameters and the
 * lists Init fills.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using MelmeTro.AlgoS25FLxxS;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL512S
{
    /// <summary>
    /// Device-facing members such as FpgaApi, MemoryRegions, PreRegionOperations,
    /// PostRegionOperations and JobProcessEnum come from BaseAlgo. This class only fills them in
    /// and decides the run order through IDriverOperationQueue.
    /// </summary>
    public class AlgoS25FL512S : BaseAlgo, IDriverOperationQueue
    {
        // As the user can select enabled regions, make sure that they are saved with the project
        // Memory Regions
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Text)]
        public byte StatusReg { get; set; }

        [Configurable("Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Text)]
        public byte ConfigReg1 { get; set; }

        [Configurable("Device Password", ConfigurationAccess.ReadOnly)]
        public byte[] Password { get; set; }

        /// <summary>
        /// The four read-only lock bytes together give one bit per OTP region, 32 bits for regions
        /// 0-31. They match the four bytes at offsets 0x10-0x13 of region 0 described in the
        /// footnotes.
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x10 (Region 7 - 0): ", ConfigurationAccess.ReadOnly)]
        public byte RegionLockBits0X10 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x11 (Region 15 - 8): ", ConfigurationAccess.ReadOnly)]
        public byte RegionLockBits0X11 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x12 (Region 23 - 16): ", ConfigurationAccess.ReadOnly)]
        public byte RegionLockBits0X12 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x13 (Region 31 - 24): ", ConfigurationAccess.ReadOnly)]
        public byte RegionLockBits0X13 { get; set; }

        [MemoryRegion("Secure Silicon Region")]
        public AlgoS25FL512SSsr SecureSiliconRegion;

        [MemoryRegion("Secure Silicon Region")]
        public MelmeTro.AlgoS25FLxxS.AlgoS25FLxxSSsrV04 SecureSiliconRegionV04;

        /// <summary>
        /// Stays null until Init runs. Every region and operation built in Init gets this same
        /// instance, so a JobOperation set later in ConstructOperationQueue is seen by all of them.
        /// </summary>
        public AlgoS25FL512SAlgorithmSettings Parameters;

        public AlgoS25FL512S()
        {
            #region Driver Interface

            Name = "Spansion Support";
            DriverFeature = "Status, Configuration, Password, Data Learning, ASP Registers, Advanced Sector Protection";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            Manufacturer = ManufacturerList.Spansion;
            DeviceId = 0xac60;
            MemorySize = "512-MBit";
            DeviceMenuName = "S25FL512SDSBHIC1";
            // A comma-separated list that Init turns into PartNames. AdapterListString below is
            // handled the same way for AdapterIds.
            PartNamesString = "S25FL512SDSBHIC1,S25FL512SDSBHVC1,S25FL512SDSBHAC1,S25FL512SDSBHBC1,S25FL512SDSBHMC1,S25FL512SAGBHIC1,S25FL512SAGBHVC1,S25FL512SAGBHAC1,S25FL512SAGBHBC1,S25FL512SAGBHMC1,S25FL512SDPBHIC1,S25FL512SDPBHVC1,S25FL512SDPBHBC1";
            DevicePackage = "BGA24";
            AdapterListString = "110119,210119,310119";
            HasResetPin = true;
            // 0x20000 pages of 512 bytes (PageSize below) is 131072 × 512 = 67,108,864 bytes,
            // which is 512 Mbit and matches MemorySize.
            NumUserPages = 0x20000;
            ChipId = new byte[] { 0x01, 0x02, 0x20 };
            IoVoltage = VoltageLevel.V_3_3;

            // Derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must stay
            // after all four are assigned.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            #endregion

            // Safe for S25FL512S
            PageSize = 512;                         // bytes

            InitTimeoutMs = 3000;                  // ms 
            // Specification [Typical: 81ms, 162ms  Max:  1.7s, 7s;  Full Flash Time: Typical  46s, 92s   Max: 240s(4 min), 920s (15 min)] - Increased to be safe
            BusyTimeoutMs = 500;                    // ms; 
            // Specification [Typical- 4.5s(10ms per kbyte) Max-15s(50ms per kbyte)] - Increased to be safe

            // Algorithm to Control options  - Contains all Enum references
            ClockSpeed = ClockFrequency.Mhz100;

            StatusReg = 0x00;
            ConfigReg1 = 0x00;
            // Foot note must be defined before Port selection due to Foot note being used for the pin naming on Port selection
            // Foot notes for Spansion Current resource Implementation
            FootNotes = @"Device Register description:
Status Register 1:
  Bit        Name                           Settings:    
   7         SRWD                           0: No Protection (Default), 1: Locks state of SRWD, BP, and Configuration Register bits when WP# is low
  4-2        BP[2:0]                        See Protected Area table

Configuration Register 1:
  Bit        Name                           Settings:    
  7-6        LC[1:0]                        00: Default, See Latency Code Tables
   5         TBPROT                         0: High Address (Default), 1: Low Address (OTP)
   3         BPNV                           0: BP is Non-Volatile (Default), 1: BP is Volatile (OTP)
   1         QUAD                           0: Disabled (Default), 1: Enabled

AutoBoot Register
  Bit        Name                           Settings:    
 31-9        AutoBoot Start Address
  8-1        AutoBoot Start Delay
   0         AutoBoot Enable                0: Disabled (Default), 1: Enabled

Advanced Sector Protection Register:
  Bit        Name                           Settings:
   2         Password Protection Mode       0: Enabled (OTP), 1: Disabled (Default)
   1         Persistent Protection Mode     0: Enabled (OTP), 1: Disabled (Default)

Data Learning Register
  Bit        Name                           Settings:    
  7-0        Data Learning Pattern          Data Learning Pattern (OTP)

Password Register:
  Bit        Name                           Settings:    
 63-0        64 bit hidden password         64-bit Password (OTP)

1024-byte OTP Address Space (Secure Silicon Region):
    The OTP address space is divided into 32, individually lockable, 32-byte regions, indexed (31-0).
    Regions 31-1 are blank when shipped from the factory and function as 32-byte, lockable OTP areas.
    Region 0 however contains a 128 bit random number and the lock bits for regions (31-0).
    The lowest 16 bytes in region 0 (address 0xF - 0x0) contain a 128 bit random number programmed by Cypress.
    The next 4 bytes in region 0 (address 0x13 - 0x10) are the Lock bits for OTP regions 31-0.
    The remaining 12 bytes in region 0 (address 0x1F - 0x14) are (Reserved for future use).
    Only the 4 Lock bytes in region 0 (address 0x13 - 0x10) can be programmed, any other data provided for region 0 will be ignored.

    Data will start being programmed/verified at Region 1 (0x20).

TBPROT:
    The desired state of the TBPROT bit must be selected during the initial configuration of the device,
    before the first program or erase operation on the main flash array. 
    The TBPROT bit must not be programmed after programming or erasing is done in the main flash array. 

Advanced Sector Protection:
    In the devices default state a Persistent Protection bit register is assigned to each 256KB block in memory.
    PPB registers default to 0xFF
    Setting the PPB register of a sector/block to 0x00 will protect the data in that sector/block from modification.";

            // Uses PageSize, so this must come after PageSize is set above. The count is appended
            // to FootNotes, so the help text always shows the computed number of PPB registers and
            // the highest valid index.
            var numPpbRegisters = AlgoS25FL512SPpbSettings.PpbRegistersCount(NumUserPages * PageSize, S25XSectorStructureType.UniformSectors, S25XSectorSize.Sectors256Kb);
            FootNotes += "\r\n\r\n    The device has " + numPpbRegisters + " PPB registers, indexed 0 - " + (numPpbRegisters - 1);
            FootNotes += "\r\n\r\n    To set a single PPB register, enter its index" +
                "\r\n    Example: To set PPB at index 13, enter 13" +
                "\r\n" +
                "\r\n    To set a range of PPB registers, separate the low and high register indexes with a hyphen" +
                "\r\n    Example: To set PPB at indexes 3 - 17, enter 3-17" +
                "\r\n" +
                "\r\n    To specify multiple indexes or ranges, separate the indexes or ranges with a comma" +
                "\r\n    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            // Only Show Resources(EX,PF,PD) used by Driver - No Buffers!
            if (HasResetPin)
            {
                // The extra EX17 entry is only listed when HasResetPin is true, and this
                // constructor sets it to true.
                PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX17", "EX18" };
            }
            else
            {
                PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            }

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        public override void Init()
        {
            // Turns the comma-separated adapter and part-name strings from the constructor into
            // lists.
            AdapterIds = (CreateAdapterListFromAdapterString(AdapterListString));
            PartNames = (CreatePartNamesListFromPartNamesString(PartNamesString));

            // The as cast leaves FpgaApiV04 null if FpgaApi is a different type, and every region
            // and operation built below receives FpgaApiV04.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // The plain read set is passed to the flash region together with the quad read and
            // quad page-program sets below.
            var serialReadCmd = new SQspiCommandParameters(
               "Read", 0x13, 1, 1, 1, 4, 0, 0
            );


            var serialReadQuad0x6B = new SQspiCommandParameters(
                "Read Quad", 0x6C, 1, 1, 4, 4, 0, 8
               );


            var serialPageProgramming_0x32 = new SQspiCommandParameters(
                "Page Programming Quad", 0x34, 1, 1, 4, 4, 0, 0, 5, 6, 0xfc, 0, 0xBF);


            // OTP Stuff
            // OTP Address space reference for Cypress S25FL512S, set up to use 3 byte Addressing & 8 Dummy cycles
            var serialReadOtpCmd = new SQspiCommandParameters(
               "Read OTP 3 Byte Addressing", 0x4B, 1, 1, 1, 3, 0, 8
            );

            // OTP Address space reference for Cypress S25FL512S, set up to use 3 byte Addressing
            var serialWriteOtpCmd = new SQspiCommandParameters(
                "Write OTP 3 Byte Addressing", 0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xfc, 0, 0xBF);

            // The settings copy the base-class device values and add the SPI-specific ones. Mask
            // 0x9C keeps status bits 7 and 4-2, which the footnotes list as SRWD and BP[2:0]. Mask
            // 0xEA keeps configuration bits 7-6, 5, 3 and 1, listed as LC, TBPROT, BPNV and QUAD.
            Parameters = new AlgoS25FL512SAlgorithmSettings(this)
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
                BlankState = BlankState, // 0 by Default

                OtpPageSize = 32,            // SPI

                StatusRegisterMask = 0x9C,   // 10011100
                ConfigurationRegisterMask = 0xEA,  // 11101010

                SectorSetup = S25XSectorStructureType.UniformSectors,
                SectorSize = S25XSectorSize.Sectors256Kb
            };

            IDictionary<string, string> reportProperties = new Dictionary<string, string>();

            // The main flash region reads with the plain or quad read sets and programs with the
            // quad page-program set.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, reportProperties, FpgaApiV04, Parameters, serialReadCmd,
                serialReadQuad0x6B, serialPageProgramming_0x32);

            // The flash region is added first and the secure-silicon region second.
            MemoryRegions.Add(FlashCrc32);

            // OTP - Needed for erase platform - Region operations ignore invalid values
            IDictionary<string, string> reportProperties2 = new Dictionary<string, string>();

            // The secure-silicon region gets its own report-property dictionary and the OTP
            // read/write command sets rather than the main-array ones.
            SecureSiliconRegion = new AlgoS25FL512SSsr("Secure Silicon Region", 32, reportProperties2, FpgaApiV04, Parameters, serialReadOtpCmd, serialWriteOtpCmd);

            MemoryRegions.Add(SecureSiliconRegion);


            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue uses these entries by position. Index 0 (ID check) and 1
            // (unique ID) run in every flow, and indexes 2-4 run only when programming. Inserting
            // or reordering entries here changes which operation runs at each step.
            PreRegionOperations.Add(new AlgoS25FL512SIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SCheckSsrLockBits(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SUnlockAndClearPPB(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SPreRegionStatusAndConfig(FpgaApiV04, Parameters, 0, 2));

            // ConstructOperationQueue walks every post-region operation in this order, so the
            // order here is the order the steps run after the regions.
            PostRegionOperations.Add(new AlgoS25FL512SSsrLockBits(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SPostRegionStatusAndConfig(FpgaApiV04, Parameters, 0, 0));
            PostRegionOperations.Add(new AlgoS25FL512SPpbSettings(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SDataLearningRegister(FpgaApiV04, Parameters, 0));
            PostRegionOperations.Add(new AlgoS25FL512SPasswordRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SAspRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SAutoBootRegister(FpgaApiV04, Parameters));

            // Used as the single global erase step in the program/verify flow.
            EraseOperation = new AlgoS25FL512SErase(FpgaApiV04, Parameters);
        }

        /// <summary>
        /// The result has the shape {"deviceInfo":{"UniqueId":...},"operations":{}}. The empty
        /// anonymous object serializes as {}. Parameters must already exist, so Init has to have
        /// run.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var deviceInfo = new
            {
                UniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId)
            };

            var operations = new
            {
            };

            return JsonConvert.SerializeObject(new { deviceInfo, operations });
        }

        // This method will override the regular execution flow, and return a queue of driver operations based on what the user wants to do
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            // A value of 0 selects Program, and any other value selects Verify.
            int jobOp = Convert.ToInt32(JobProcessEnum);

            // We're running Write/Erase/Verify or Blank Check, else Read All
            if (type == ExecutionFlowType.ProgramVerifyFlow)
            {
                Parameters.JobOperation = jobOp == 0 ? JobOperation.Program : JobOperation.Verify;

                // Both flows start with the ID check and the unique ID read.
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0]));
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1]));

                // Only Program needs PreRegions 2, 3 and 4
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2]));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3]));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[4]));
                }

                // Per setting, the steps queued are: 4 gives blank check before erase, global
                // erase, then regional blank check. 3 gives erase then regional blank check. 2
                // gives regional blank check only. 1 gives erase only. Any other value adds no
                // erase or blank check step.
                int jobBceOp = Convert.ToInt32(JobBceProcessEnum);

                // Blank Check if set in GUI
                if (jobBceOp == 4) // 4 == Yes - Blank Check and erase; 3 == Yes - Always Erase; 2 == No - Regional erase if needed; 1 == No - Full Chip erase if needed
                {
                    // Regional Blank Check, reported before the erase
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null!, enabledRegions));
                }

                // if we need/want to erase before programming region
                if (jobBceOp == 4 || jobBceOp == 3 || jobBceOp == 1)
                {
                    // Global Erase
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                // Choices 4 and 3 queue both a global erase and a regional blank check. Choice 1
                // only erases globally, and choice 2 only blank checks by region.
                if (jobBceOp == 4 || jobBceOp == 3 || jobBceOp == 2) // 2 == regional blank check
                {
                    // Regional Blank Check
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null!, enabledRegions));
                }

                // With no regions enabled, the program/verify flow still queues its erase and
                // blank-check steps and skips only program/verify, unlike the read flow, which
                // throws.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Based on either Write or Verify, enqueue the operation
                    switch (Parameters.JobOperation)
                    {
                        // Program is always followed by a Verify of the same regions in the same
                        // queue.
                        case JobOperation.Program:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null!, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null!, enabledRegions));
                            break;

                        case JobOperation.Verify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null!, enabledRegions));
                            break;
                    }
                }

            }
            else if (type == ExecutionFlowType.ReadFlow)
            {
                // If Read All is being ran, and regions drivers properties are set, ensure we dump all regions else fail
                Parameters.JobOperation = JobOperation.Read;

                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0]));
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1]));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null!, enabledRegions));
                }
                else
                {
                    // A read flow with a null or empty region list never returns a queue.
                    throw new ViperException(ErrorCodes.OperationFailed, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post-region operations are appended in every flow. For a type other than the two
            // handled above, the queue holds only these.
            foreach (var operation in PostRegionOperations)
            {
                // In the read flow every post-region operation is queued whatever its Enabled
                // flag, so all register operations run their read path.
                if (operation.Enabled || type == ExecutionFlowType.ReadFlow)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, operation));
                }
            }

            return queue;
        }

        /// <summary>
        /// Passes both the primary and second sets of pre- and post-region operations to
        /// ValidateOperations and returns its result unchanged.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool error = ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);

            return error;
        }
    }

    /// <summary>
    /// Adds the configuration-register mask and sector geometry to the base SPI settings. The
    /// status mask, OTP page size and timeouts set in Init come from the base class.
    /// </summary>
    public class AlgoS25FL512SAlgorithmSettings : StdSpiAlgorithmSettings
    {
        public byte ConfigurationRegisterMask { get; set; }
        public S25XSectorStructureType SectorSetup { get; set; }
        public S25XSectorSize SectorSize { get; set; }
        /// <summary>
        /// A back reference to the owning algorithm, so code holding only the settings can reach
        /// the algorithm's configurable properties.
        /// </summary>
        public AlgoS25FL512S Ref;
        public AlgoS25FL512SAlgorithmSettings(AlgoS25FL512S classRef)
        {
            Ref = classRef;
        }
    }
}
