/*
 * Describes a 128-Mbit serial NOR flash device algorithm that reuses the settings and operation
 * classes of its base algorithm family. The constructor fixes the device identity, geometry and
 * help text. Init must then run to build one shared settings object, two memory regions, and
 * ordered lists of pre-region and post-region operations, all bound to the same FPGA API and
 * settings instance. ConstructOperationQueue picks operations from those lists by position, and
 * regions by index, to build the queue for a program/verify or read job. Validate warns about
 * erase choices in verify-only jobs and then delegates.
 */
using AlgoApi;
using MelmeTro.AlgoS25FL512S;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

namespace MelmeTro.AlgoS25FLxxS
{
    /// <summary>
    /// The constructor only sets identity and layout values. Init must run before
    /// ConstructOperationQueue, because the queue indexes into lists and regions that Init fills.
    /// </summary>
    public class AlgoS25FLxxS: AlgoS25FL512S.AlgoS25FL512S
    {
        /// <summary>
        /// Chooses between the uniform 256 KB sector layout and the bottom-hybrid 64 KB layout.
        /// PageSize and the PPB count are derived from it in the constructor, and SectorSize and
        /// SectorSetup in Init, so changing it after Init leaves those values stale.
        /// </summary>
        public bool UniformSectors { get; set; }

        public AlgoS25FLxxS(): base()
        {
            Name = "Spansion Support";
            DriverFeature = "Status,Configuration,Password,Data Learning, ASP Registers, Advanced Sector Protection";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 50287;
            MemorySize = "128-MBit";
            DeviceMenuName = "S25FL128SAGMFB013";
            PartNamesString = "S25FL128SAGMFB013";
            DevicePackage = "SO16";
            AdapterListString = "130106,330106";
            Manufacturer = ManufacturerList.Spansion;
            NumUserPages = 32768;
            HasResetPin = true;
            ChipId = new byte[] {0x01, 0x20, 0x18 };
            UniformSectors = true;
            // With UniformSectors true, 32768 pages of 512 bytes give 16,777,216 bytes, which
            // matches the 128 Mbit in MemorySize. The page count is fixed and only PageSize
            // changes, so the non-uniform setting would address 8,388,608 bytes.
            PageSize = UniformSectors ? 512 : 256;
            IoVoltage = VoltageLevel.IoLevelx33;
            // The ID is derived from the four values assigned above, so those must be set before
            // this line.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.MaxSerialDesiredHz;
            StatusReg = 0;
            ConfigReg1 = 0;
            FootNotes = @"Device Register description:
Status Register 1:
  Bit        Name                            Settings:    
   7         Status Reg Write Disable(SRWD)  0: No Protection(Default), 1: Locks state of SRWD, BP, and Configuration Register-1 bits
   6         Programming Error               (Default 0) Read Only
   5         Erase Error                     (Default 0) Read Only
  4-2        BP[2:0]                         (Default 000) See Protected Area table
   1         Write Enable Latch              (Default 0) Read Only
   0         Write In Progress               (Default 0) Read Only

Configuration Register 1:
  Bit        Name                            Settings:    
  7-6        LC[1:0] Latency Code            (Default 00) See Latency Code Tables
   5         BP Start (TBPROT)               0: BP starts at top(Default), 1: BP starts at bottom(OTP)
   4         Reserved for future use         (Default 0) Reserved
   3         BP Non-Volatile (BPNV)          0: BP is Non-Volatile(Default), 1: BP is Volatile(OTP)
   2         Pram sector Location (TBPRAM)   0: 4Kb sectors at bottom(Default), 1: 4Kb sectors at top(OTP)
   1         Quad I/O Mode                   0: Disabled(Default), 1: Enabled

AutoBoot Register
  Bit        Name                            Settings:    
 31-9        AutoBoot Start Address
  8-1        AutoBoot Start Delay
   0         AutoBoot Enable                 0: Disabled(default), 1: Enabled

Advanced Sector Protection Register:
  Bit        Name                            Settings:
 15-3        Reserved for future use         (Default 1) Reserved(OTP)
   2         Password Protection Mode        0: Enabled(OTP), 1: Disabled(Default)
   1         Persistent Protection Mode      0: Enabled(OTP), 1: Disabled(Default)
   0         Reserved for future use         (Default 1) Reserved(OTP)

Data Learning Register
  Bit        Name                            Settings:    
  7-0        Data Learning Pattern (NVDLP)   Data Learning Pattern(OTP)

Password Register:
  Bit        Name                            Settings:    
 63-0        64 bit hidden password          64-bit Password (OTP)

1024-byte OTP Address Space (Secure Silicon Region):
    The OTP address space is divided into 32, individually lockable, 32-byte regions, indexed (31-0).
    Regions 31-1 are blank when shipped from the factory and function as 32-byte, lockable OTP areas.
    Region 0 however contains a 128 bit random number and the lock bits for regions (31-0).
    The lowest 16 bytes in region 0 (address 0xF - 0x0) contain a 128 bit random number programmed by Cypress.
    The next 4 bytes in region 0 (address 0x13 - 0x10) are the Lock bits for OTP regions 31-0.
    The remaining 12 bytes in region 0 (address 0x1F - 0x14) are (Reserved for future use).
    Only the 4 Lock bytes in region 0 (address 0x13 - 0x10) can be programmed, any other data provided for region 0 will be ignored.

TBPROT & TBPARM:
The desired state of the TBPROT & TBPARM bits must be selected during the initial configuration of the device,
before the first program or erase operation on the main flash array. 
The TBPROT & TBPARM bits must not be programmed after programming or erasing is done in the main flash array. 

";
            /*********  Advanced Sector Protection ***********/
            FootNotes += @"Advanced Sector Protection:
";
            // The PPB count depends on the total bytes (NumUserPages × PageSize) and on the sector
            // layout, so both must be set before this line. The result goes into the help text as
            // the count and as the highest index, count − 1.
            long numPpbRegisters = AlgoS25FL512SPpbSettings.PpbRegistersCount(NumUserPages * PageSize, UniformSectors ? S25XSectorStructureType.UniformSectors : S25XSectorStructureType.BottomHybridConfiguration, UniformSectors ? S25XSectorSize.Sectors256Kb : S25XSectorSize.Sectors64Kb);
            FootNotes += @"    In the devices default state a Persistent Protection bit register is assigned to each 64KB block in memory with the exception of the BOTTOM
    128KB's which is divided into 32 4KB sectors.
    
    If the TBPARM bit is set to 0 then a Persistent Protection bit register is assigned to each 64KB block in memory with the exception of the TOP
    128KB which is divided into 32 4KB sectors.
    PPB registers default to 0xFF
    Setting the PPB register of a sector/block to 0x00 will protect the data in that sector/block from modification.
";
            FootNotes += @"
    The device has " + numPpbRegisters + " PPB registers, indexed 0 - " + (numPpbRegisters - 1);
            FootNotes += @"

    To set a single PPB register, enter its index
    Example: To set PPB at index 13, enter 13

    To set a range of PPB registers, separate the low and high register indexes with a hyphen
    Example: To set PPB at indexes 3 - 17, enter 3-17

    To specify multiple indexes or ranges, separate the indexes or ranges with a comma
    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            // HasResetPin is set to true above, so the first list is used. The lists differ only
            // by the "EX17&SKIP" entry, which moves "EX18" from index 5 to index 6.
            if (HasResetPin)
            {
                // PinResourceFilter specifies the order in which pins will be assigned
                // numeric indexes in the driver [SampleSpiAlgo.PinArrayNames]
                // [SampleSpiAlgo.PinFilterType] is the action item to take when encountering this pin in
                // a palette file.  1=upload, 2=ignore, 3=skip
                // Any pins left off of the PinResourceFilter array will not be used as pin drivers
                // and will generate an error if they exist in the palette file.
                // The HardwareManager will use this filter to reference a hardware equipment profile
                PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", //Termination Drivers
                "EX17&SKIP", "EX18"
                };
            }
            else
            {
                // PinResourceFilter specifies the order in which pins will be assigned
                // numeric indexes in the driver [SampleSpiAlgo.PinArrayNames]
                // [SampleSpiAlgo.PinFilterType] is the action item to take when encountering this pin in
                // a palette file.  1=upload, 2=ignore, 3=skip
                // Any pins left off of the PinResourceFilter array will not be used as pin drivers
                // and will generate an error if they exist in the palette file.
                // The HardwareManager will use this filter to reference a hardware equipment profile
                PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", //Termination Drivers
                "EX18"
                };
            }

            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");

            // Created unbound here; Init binds it to the FPGA API and settings.
            AlgoS25FData = new AlgoS25FLxxSData();

        }

        /// <summary>
        /// The same instance is handed to the WriteBar and SsrLockBitsV04 operations, so they share
        /// the API and settings bound in Init.
        /// </summary>
        public AlgoS25FLxxSData AlgoS25FData { get; set; }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The as-cast yields null when FpgaApi is not an AlgoFpgaApiv04, and every region and
            // operation built below receives this field.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // These three descriptors are passed only to the flash region built below.
            SQspiCommandParameters singleReadCommand = new SQspiCommandParameters("Read", 0x13, 1, 1, 1, 4, 0x00, 0);

            SQspiCommandParameters quadReadCommand = new SQspiCommandParameters("Read Quad", 0x6C, 1, 1, 4, 4, 0x00, 8);

            SQspiCommandParameters quadProgramCommand = new SQspiCommandParameters("Page Programming Quad", 0x34, 1, 1, 4, 4, 0x00, 0, 5, 6, 0xFC, 0, 0xBF);

            // Builds one settings object from the algorithm's current properties, and every region
            // and operation below receives this same instance.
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
                BlankState = BlankState,
                OtpPageSize = 32,
                StatusRegisterMask = 0x9C,
                ConfigurationRegisterMask = 0xEE,
                Support4ByteAddressing = false,
                SectorSize = UniformSectors ? S25XSectorSize.Sectors256Kb : S25XSectorSize.Sectors64Kb,
                SectorSetup = UniformSectors ? S25XSectorStructureType.UniformSectors : S25XSectorStructureType.BottomHybridConfiguration
            };

            // Binds the helper created in the constructor. The operations given AlgoS25FData use
            // this same instance, so it must be bound before they run.
            AlgoS25FData.Init(FpgaApiV04, Parameters);
            IDictionary<string, string> v04_flashCrc32LoadSettings = new Dictionary<string, string>();
            FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, v04_flashCrc32LoadSettings, FpgaApiV04, Parameters, singleReadCommand, quadReadCommand, quadProgramCommand);
            // ConstructOperationQueue refers to regions only by index 0 and 1, so with an
            // initially empty list this add order ties index 0 to the flash region and index 1 to
            // the secure silicon region.
            MemoryRegions.Add(FlashCrc32);

            SQspiCommandParameters OtpReadCommand = new SQspiCommandParameters("Read OTP 3 Byte Addressing", 0x4B, 1, 1, 1, 3, 0x00, 8);
            SQspiCommandParameters OtpWriteCommand = new SQspiCommandParameters("Write OTP 3 Byte Addressing", 0x42, 1, 1, 1, 3, 0x00, 0, 5, 6, 0xFC, 0, 0xBF);
            IDictionary<string, string> v04_secureSiliconRegionLoadSettings = new Dictionary<string, string>();
            // Receives 32 in the argument position where the flash region receives NumUserPages,
            // alongside OtpPageSize 32 in the settings and the OTP descriptors built just above.
            SecureSiliconRegionV04 = new AlgoS25FLxxSSsrV04("Secure Silicon Region", 32, v04_secureSiliconRegionLoadSettings, FpgaApiV04, Parameters, OtpReadCommand, OtpWriteCommand);
            MemoryRegions.Add(SecureSiliconRegionV04);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue selects these by index: 0 identification, 1 unique ID, 2
            // unlock and clear PPB, 3 status/config, 4 WriteBar. Reordering or inserting here
            // changes which operation each queue step runs.
            PreRegionOperations.Add(new AlgoS25FL512SIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SUnlockAndClearPPB(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SPreRegionStatusAndConfig(FpgaApiV04, Parameters, 0x00, 0xC2));
            PreRegionOperations.Add(new AlgoS25FLxxSWriteBar(FpgaApiV04, Parameters, AlgoS25FData, 0x80));

            // Post-region operations are queued in this add order after program, verify or read,
            // so OTP lock bits come before the status/config, PPB, data learning, password, ASP
            // and AutoBoot steps.
            PostRegionOperations.Add(new AlgoS25FLxxSSsrLockBitsV04(FpgaApiV04, Parameters, AlgoS25FData));
            PostRegionOperations.Add(new AlgoS25FL512SPostRegionStatusAndConfig(FpgaApiV04, Parameters, 0x00, 0x00));
            PostRegionOperations.Add(new AlgoS25FL512SPpbSettings(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SDataLearningRegister(FpgaApiV04, Parameters, 0x00));
            PostRegionOperations.Add(new AlgoS25FL512SPasswordRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SAspRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SAutoBootRegister(FpgaApiV04, Parameters));

            // Queued only in the program/verify flow, when the blank-check/erase selection calls
            // for an erase.
            EraseOperation = new AlgoS25FLxxSEraseV04(FpgaApiV04, Parameters);

        }

        public override string CollectDeviceInfo()
        {
            // Produces JSON shaped like
            // {"DeviceUniqueId":{"DeviceUniqueId":"<text>"},"DeviceStatus":{}}. The text is built
            // by the FPGA API from whatever Parameters.UniqueId holds at call time, so Init must
            // already have run.
            var uniqueId = new { DeviceUniqueId = FpgaApiV04.CreateStringFromBuffer("",Parameters.UniqueId)};
            var executionStatus = new { };
            var jsonExecutionStatus = new { DeviceUniqueId = uniqueId, DeviceStatus = executionStatus };
            return Newtonsoft.Json.JsonConvert.SerializeObject(jsonExecutionStatus);
        }

        /// <summary>
        /// Returns the steps in execution order. Flow types other than program/verify and read get
        /// only the two common pre-region steps and the enabled post-region operations.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> driverOpQueue = new Queue<DriverOperation>();

            // A JobProcessEnum value of 0 selects the program path. Any other value runs verify
            // only.
            int jobOperationInt = System.Convert.ToInt32(this.JobProcessEnum);

            //Update the driver operation order listed below:
            driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));  //Identification

            // Identification and Write BAR are queued for every flow type, including the read
            // flow, before any flow-specific step.
            driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[4], null));  //Write Bar

            if (type == ExecutionFlowType.ProgramVerifyFlow)
            {
                Parameters.JobOperation = JobOperation.Verify;
                if (jobOperationInt == 0)
                    Parameters.JobOperation = JobOperation.Program;

                // Only selections 1 to 4 are acted on; any other value adds no blank check and no
                // erase.
                int jobBceOperationInt = System.Convert.ToInt32(this.JobBceProcessEnum);

                driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));  //Read ID
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // PPB unlock and status/config setup run only on the program path. A verify-only
                    // job leaves protection and registers untouched.
                    driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2], null));  //Unlock and Clear PPB
                    driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3], null));  //Status Config
                }

                // Traced by selection: 1 erases only; 2 blank-checks region 1, then region 0; 3
                // blank-checks region 1, erases, then blank-checks region 0; 4 is like 3 when
                // region 0 is enabled (adding a blank check before erase on region 0), and without
                // region 0 it skips the erase.
                if (jobBceOperationInt == 4 || jobBceOperationInt == 3 || jobBceOperationInt == 2)
                    driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 1 }));

                // Precedes the erase that the next condition queues for the same selection-4 case.
                if (jobBceOperationInt == 4 && enabledRegions != null && enabledRegions.Contains(0))
                    driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null, new int[] { 0 }));

                if ((jobBceOperationInt == 4 && enabledRegions != null && enabledRegions.Contains(0)) || jobBceOperationInt == 3 || jobBceOperationInt == 1) //Bulk erase if chosen or need erase region 0
                    driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));

                // Queued after any erase, so with selection 3 or 4 it checks the erased flash
                // region.
                if (jobBceOperationInt == 4 || jobBceOperationInt == 3 || jobBceOperationInt == 2)
                    driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 0 }));

                // In the program and verify flow, a null or empty region list simply skips program
                // and verify. The read flow throws in the same case instead.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Program queues Program and then Verify over the same regions; Verify queues
                    // only the verify step.
                    switch (Parameters.JobOperation)
                    {
                        case JobOperation.Program:
                            driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case JobOperation.Verify:
                            driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }

            }
            else if (type == ExecutionFlowType.ReadFlow)
            {
                // Read marks this flow as read-only for operations that inspect JobOperation.
                Parameters.JobOperation = JobOperation.Read;
                if (enabledRegions != null && enabledRegions.Length > 0)
                    driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                else
                    throw new ViperException(ErrorCodes.InternalEngineException, "ConstructOperationQueue has been called without a region enabled.");
            }

            // In the program/verify flow, disabled post-region operations are left out of the
            // queue.
            foreach (var postOp in PostRegionOperations)
            {
                // For the read flow, every post-region operation is queued even when disabled, so
                // all registers are read back.
                if (postOp.Enabled || type == ExecutionFlowType.ReadFlow)
                {
                    driverOpQueue.Enqueue(new DriverOperation(DriverOperationType.Run, postOp, null));
                }
            }

            return driverOpQueue;

        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            int jobBceOperationInt = System.Convert.ToInt32(this.JobBceProcessEnum);

            // JobProcessEnum 1 with selection 1, 3 or 4 adds a non-fatal warning, since those are
            // the selections that can queue an erase. ConstructOperationQueue treats every nonzero
            // JobProcessEnum as verify-only, but this check fires only for 1. The result comes
            // only from ValidateOperations.
            if (System.Convert.ToInt32(this.JobProcessEnum) == 1) //Verify Only
            {
                if (jobBceOperationInt == 3 || jobBceOperationInt == 1 || jobBceOperationInt == 4)
                {
                    errors.Add(new DriverValidationError((int)DriverValidationErrorType.NonFatalError, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }

            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

    }
}
