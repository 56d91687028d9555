/*
 * Defines the 128-Mbit S25FL127S device driver by reusing the S25FL512S algorithm base and its
 * operations, with this part's identity, timing and register notes set in the constructor. Init
 * builds one shared settings object, Parameters, and hands it with the FPGA API to every region
 * and operation it creates, so they all see the same sector layout, masks and job type.
 * ConstructOperationQueue then picks operations from the pre- and post-region lists by position
 * and lays them out in execution order. Init must therefore run first, and the order of those
 * lists must stay in step with the indexes used there. Validate adds a warning for an erase
 * selected with a verify-only job, then validates the operation lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using AlgoApi;
using AlgoBase;
using MelmeTro.AlgoS25FL512S;
using DataIO.Viper.DriverInterface.Driver;


namespace MelmeTro.AlgoS25FL127S
{
    /// <summary>
    /// 
    ///  Cypress S25FL127S Serial NOR Flash
    /// 
    /// </summary>
    public class AlgoS25FL127S : AlgoS25FL512S.AlgoS25FL512S
    {
        /// <summary>
        /// Created in Init and passed to every region and operation; it stays null until Init runs,
        /// so CollectDeviceInfo and ConstructOperationQueue both depend on Init having been called
        /// first.
        /// </summary>
        public AlgoS25FL127SAlgorithmSettings Parameters;

        /// <summary>
        /// Sets fixed device identity and defaults only; no operation objects are built and nothing
        /// touches the hardware until Init.
        /// </summary>
        public AlgoS25FL127S()
        {
            Name = "Spansion Support";
            DriverFeature = "Status,Status2,Configuration,Password,Data Learning, ASP Registers, Advanced Sector Protection";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;

            Manufacturer = AlgoFoundation.ManufacturerList.Spansion;
            DeviceId = 0x106C2;
            MemorySize = "128-MBit";

            DeviceMenuName = "S25FL127SABNFB70";
            PartNamesString = "S25FL127SABNFB70,S25FL127SABHFB70,S25FL127SABNFI70,S25FL127SABHFI70,S25FL127SABNFV70,S25FL127SABHFV70,S25FL127SABNFM70,S25FL127SABHFM70";
            DevicePackage = "WSON8";
            AdapterListString = "120117,220117";
            // NumUserPages 65536 times PageSize 0x100 gives 16,777,216 bytes, which is the 128
            // Mbit named in MemorySize.
            NumUserPages = 65536;
            ChipId = new byte[] { 0x01, 0x20, 0x18 };
            PageSize = 0x100;
            IoVoltage = VoltageLevel.Volt3_30;

            // Must follow the assignments of DeviceId, Version, AlgoTypeVersion and AlgoFlavor,
            // because it is computed from their current values; moving it above them would use
            // unset values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed =ClockFrequency.Mhz108;

            StatusReg = 0x0;
            StatusReg2 = 0x0;
            ConfigReg1 = 0x0;
                                    
            // Help text built by concatenation; it is descriptive only and nothing in this class
            // parses it.
            FootNotes = "Device Register description:\r\n";
            FootNotes += "Status Register 1:\r\n";
            FootNotes += "  Bit        Name                               Settings:    \r\n";
            FootNotes += "   7         Status Reg Write Disable (SRWD)    0: No Protection(Default), 1: Locks state of SRWD, BP, and Configuration Register-1 bits\r\n";
            FootNotes += "  4-2        BP[2:0]                            See Protected Area table\r\n";
            FootNotes += "\r\n";
            FootNotes += "Status Register 2:\r\n";
            FootNotes += "  Bit        Name                               Settings:    \r\n";
            FootNotes += "   7         Block Erase Size                   0: 64KB Erase (Hybrid) (Default), 1: 256KB Erase (Uniform) (OTP)\r\n";
            FootNotes += "   6         Page Buffer Wrap                   0: Wrap at 256B (Default), 1: Wrap at 512B (OTP)\r\n";
            FootNotes += "   5         IO3 Reset                          0: HOLD# (Default), 1: RESET# (OTP)\r\n";
            FootNotes += "\r\n";
            FootNotes += "Configuration Register 1:\r\n";
            FootNotes += "  Bit        Name                               Settings:    \r\n";
            FootNotes += "  7-6        LC[1:0] Latency Code               (Default 00) See Latency Code Tables\r\n";
            FootNotes += "   5         BP Start (TBPROT)                  0: BP starts at top (Default), 1: BP starts at bottom (OTP)\r\n";
            FootNotes += "   3         BP Non-Volatile (BPNV)             0: BP is Non-Volatile (Default), 1: BP is Volatile (OTP)\r\n";
            FootNotes += "   2         Pram sector Location (TBPRAM)      0: 4Kb sectors at bottom (Default), 1: 4Kb sectors at top (OTP)\r\n";
            FootNotes += "   1         Quad I/O Mode                      0: Disabled (Default), 1: Enabled\r\n";
            FootNotes += "\r\n";
            FootNotes += "AutoBoot Register\r\n";
            FootNotes += "  Bit        Name                               Settings:    \r\n";
            FootNotes += " 31-9        AutoBoot Start Address\r\n";
            FootNotes += "  8-1        AutoBoot Start Delay\r\n";
            FootNotes += "   0         AutoBoot Enable                    0: Disabled(default), 1: Enabled\r\n";
            FootNotes += "\r\n";
            FootNotes += "Advanced Sector Protection Register:\r\n";
            FootNotes += "  Bit        Name                               Settings:\r\n";
            FootNotes += "   2         Password Protection Mode           0: Enabled (OTP), 1: Disabled (Default)\r\n";
            FootNotes += "   1         Persistent Protection Mode         0: Enabled (OTP), 1: Disabled (Default)\r\n";
            FootNotes += "\r\n";
            FootNotes += "Password Register:\r\n";
            FootNotes += "  Bit        Name                               Settings:    \r\n";
            FootNotes += " 63-0        64 bit hidden password             64-bit Password (OTP)\r\n";
            FootNotes += "\r\n";
            FootNotes += "1024-byte OTP Address Space (Secure Silicon Region):\r\n";
            FootNotes += "    The OTP address space is divided into 32, individually lockable, 32-byte regions, indexed (31-0).\r\n";
            FootNotes += "    Regions 31-1 are blank when shipped from the factory and function as 32-byte, lockable OTP areas.\r\n";
            FootNotes += "    Region 0 however contains a 128 bit random number and the lock bits for regions (31-0).\r\n";
            FootNotes += "    The lowest 16 bytes in region 0 (address 0xF - 0x0) contain a 128 bit random number programmed by Cypress.\r\n";
            FootNotes += "    The next 4 bytes in region 0 (address 0x13 - 0x10) are the Lock bits for OTP regions 31-0.\r\n";
            FootNotes += "    The remaining 12 bytes in region 0 (address 0x1F - 0x14) are (Reserved for future use).\r\n";
            FootNotes += "    Only the 4 Lock bytes in region 0 (address 0x13 - 0x10) can be programmed, any other data provided for region 0 will be ignored.\r\n";
            FootNotes += "\r\n";
            FootNotes += "    Data will start being programmed/verified at Region 1 (0x20).\r\n";
            FootNotes += "\r\n";
            FootNotes += "TBPROT,TBPARM & Block Erase Size:\r\n";
            FootNotes += "    The desired state of the TBPROT,TBPARM & Block Erase Size bits must be selected during the initial configuration of the device,\r\n";
            FootNotes += "    before the first program or erase operation on the main flash array. \r\n";
            FootNotes += "    The TBPROT,TBPARM & Block Erase Size bits must not be programmed after programming or erasing is done in the main flash array. \r\n";
            FootNotes += "    TBPARM (CR[2]) becomes RFU when Uniform Sector Mode is selected (SR2[7] = 1) and attempts to change its value will fail\r\n";
            FootNotes += "\r\n";
            FootNotes += "Advanced Sector Protection:\r\n";
            FootNotes += "    Once the Advanced sector protection register has been programmed in anyway (a protection mode has been selected) the following\r\n";
            FootNotes += "    OTP bits are permanently locked and attempts programming the OTP bits will fail.\r\n";
            FootNotes += "\r\n";
            FootNotes += "    SR2[7:5] - Status Register 2 OTP bits 7 - 5\r\n";
            FootNotes += "    ASPR - Advanced Sector Protection Register\r\n";
            FootNotes += "    PASS - Password Register\r\n";
            FootNotes += "\r\n";
            FootNotes += "    In the devices default state a Persistent Protection bit register is assigned to each 64KB block in memory with the exception of the BOTTOM\r\n";
            FootNotes += "    64KB's which is divided into 16 4KB sectors.\r\n";
            FootNotes += "    \r\n";
            FootNotes += "    If the TBPARM bit is set to 0 then a Persistent Protection bit register is assigned to each 64KB block in memory with the exception of the TOP\r\n";
            FootNotes += "    64KB which is divided into 16 4KB sectors.\r\n";
            FootNotes += "\r\n";
            FootNotes += "    The parameter sector can also be removed by setting the Block Erase Size to Uniform 256KB Sectors (SR2[7] = 1).\r\n";
            FootNotes += "\r\n";
            FootNotes += "    PPB registers default to 0xFF\r\n";
            FootNotes += "    Setting the PPB register of a sector/block to 0x00 will protect the data in that sector/block from modification.";
            FootNotes += "\r\n";
            FootNotes += "\r\n    With 64KB sectors the device has 271 PPB registers, indexed 0 - 270";
            FootNotes += "\r\n\r\n    With 256KB sectors the device has 64 PPB registers, indexed 0 - 63";
            FootNotes += "\r\n\r\n    To set a single PPB register, enter its index";
            FootNotes += "\r\n    Example: To set PPB at index 13, enter 13";
            FootNotes += "\r\n\r\n    To set a range of PPB registers, separate the low and high register indexes with a hyphen";
            FootNotes += "\r\n    Example: To set PPB at indexes 3 - 17, enter 3-17";
            FootNotes += "\r\n\r\n    To specify multiple indexes or ranges, separate the indexes or ranges with a comma";
            FootNotes += "\r\n    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// This and the two settings below are exposed as read-write values shown in hexadecimal,
        /// and all three start at 0 from the constructor.
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite,"See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg { get; set; }

        [Configurable("Status Register 2 (Bit: 7-0)", ConfigurationAccess.ReadWrite,"See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte StatusReg2 { get; set; }

        [Configurable("Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite,"See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte ConfigReg1 { get; set; }


        /// <summary>
        /// Builds the settings, regions and operation lists by appending to them, so the order of
        /// the Add calls here defines the indexes ConstructOperationQueue uses.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast gives null rather than throwing when FpgaApi is not an AlgoFpgaApiv04,
            // and that reference is what every region and operation below receives.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Main-array commands use the four-byte-address opcode set, while the OTP commands
            // below use the three-byte set.
            SQspiCommandParameters readCommand = new SQspiCommandParameters("Read", (uint)FourByteAddressing.Read, 1, 1, 1, 4, 0, 0);

            SQspiCommandParameters readQuadCommand = new SQspiCommandParameters("Read Quad", (uint)FourByteAddressing.ReadQuad, 1, 1, 4, 4, 0, 8);
            SQspiCommandParameters pageProgramQuadCommand = new SQspiCommandParameters("Page Programming Quad", (uint)FourByteAddressing.PageProgrammingQuad, 1, 1, 4, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xBF);

            SQspiCommandParameters readOtpCommand = new SQspiCommandParameters("Read OTP 3 Byte Addressing", (uint)ThreeByteAddressing.ReadOtp, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters writeOtpCommand = new SQspiCommandParameters("Write OTP 3 Byte Addressing", (uint)ThreeByteAddressing.ProgrammingOtp, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xBF);

            // Copies the algo's current values into the shared settings, so value-type fields
            // changed after Init do not reach Parameters. The masks keep only the register bits
            // listed in FootNotes: 0x9C is bits 7 and 4-2 of Status Register 1, 0xE0 is bits 7-5
            // of Status Register 2, and 0xEE is bits 7-5 and 3-1 of Configuration Register 1.
            // SectorSetup selects the bottom-hybrid branch of AlgoS25FL127SErase.
            Parameters = new AlgoS25FL127SAlgorithmSettings(this)
            {
                DutId  = DutId,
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
                StatusRegister2Mask = 0xE0,
                ConfigurationRegisterMask = 0xEE,
                SectorSize = S25XSectorSize.Sectors64Kb,
                SectorSetup = S25XSectorStructureType.BottomHybridConfiguration
                 
            };


            IDictionary<string, string> flashSourceParameters = new Dictionary<string, string>();
            // Added before the secure silicon region; the region arrays passed to
            // ConstructOperationQueue refer to regions by index.
            FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, flashSourceParameters, FpgaApiV04, Parameters, readCommand, readQuadCommand, pageProgramQuadCommand);
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> sourceParameters = new Dictionary<string, string>();
            SecureSiliconRegion = new AlgoS25FL512SSsr("Secure Silicon Region", 32, sourceParameters, FpgaApiV04, Parameters, readOtpCommand, writeOtpCommand);
            MemoryRegions.Add(SecureSiliconRegion);

            PowerUp = new AlgoDioBase.StdOperations.PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new AlgoDioBase.StdOperations.PowerDownOperation(FpgaApiV04, Parameters);

            // These five are read by position in ConstructOperationQueue, from 0 for the ID check
            // through 4 for status and configuration. Inserting or reordering entries here changes
            // which operation each queue step runs.
            PreRegionOperations.Add(new AlgoS25FL512SIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SCheckSsrLockBits(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FL512SUnlockAndClearPPB(FpgaApiV04, Parameters));
            // Position 4, queued only for program jobs.
            PreRegionOperations.Add(new AlgoS25FL127SPreRegionStatusAndConfig(FpgaApiV04,Parameters,0,2,0));

            // Post-region operations are queued in this list order after all transfers. The SSR
            // lock bits, status and configuration, and PPB settings therefore run before the
            // password, ASP and AutoBoot registers.
            PostRegionOperations.Add(new AlgoS25FL512SSsrLockBits(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL127SPostRegionStatusAndConfig(FpgaApiV04, Parameters,0,0));   
            PostRegionOperations.Add(new AlgoS25FL127SPpbSettings(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SPasswordRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SAspRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FL512SAutoBootRegister(FpgaApiV04, Parameters));

            // Used by the Erase step of the queue; its Run chooses the sector layout from
            // Parameters.SectorSetup.
            EraseOperation = new AlgoS25FL127SErase(FpgaApiV04, Parameters);

        }

        /// <summary>
        /// Serializes the unique ID currently held in Parameters.UniqueId, together with a newly
        /// constructed AutoBoot result, to JSON. Nothing is read from the device here, and
        /// Parameters must already exist from Init.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var idValues = new AlgoS25FL512SReadUniqueId.OperationResults<string>(FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId));
            var bootRegValues = new AlgoS25FL512SAutoBootRegister.OperationResults();
            var deviceInfo = new AlgoFpgaDeviceInfo<AlgoS25FL512SReadUniqueId.OperationResults<string>,AlgoS25FL512SAutoBootRegister.OperationResults>(idValues, bootRegValues);
            return Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfo);
        }


        /// <summary>
        /// This method is responsible for building the operations queue for a device modifying job. It must be overwritten
        /// by a specific algo.
        /// </summary>
        /// <param name="type">a selection between program and verify only modes</param>
        /// <param name="enabledRegions">Driver regions that are enabled by the job processor</param>
        /// <returns></returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Order of the queue is the execution order: ID check, unique ID, pre-region setup,
            // blank-check/erase, the region transfers, then post-region operations.
            Queue<DriverOperation> x = new Queue<DriverOperation>();



            // The enum is converted to its integer value; only 0 is tested below.
            Int32 jobProcessEnum = Convert.ToInt32(JobProcessEnum);

            // Runs for both the program and verify flow and the read flow, so the wrong chip is rejected
            // before anything else.
            x.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null)); // Id check
            // A flow type that is neither this nor ReadFlow queues only the ID check and the
            // enabled post-region operations.
            if (type == ExecutionFlowType.ProgramVerifyFlow)
            {
                // A JobProcessEnum value of 0 means program then verify. Any other value in the
                // program and verify flow is treated as verify only.
                Parameters.JobOperation = (jobProcessEnum == 0) ? JobOperation.Program : JobOperation.Verify;

                // Traced through the branches below: 1 erases only; 2 blank-checks region 1 then
                // region 0; 3 blank-checks region 1, erases, then blank-checks region 0. With
                // region 0 enabled, 4 also adds a full check before the erase. Without region 0, 4
                // acts like 2, and any other value queues none of these steps.
                Int32 jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);

                // Runs for both program and verify jobs, ahead of any register, blank-check or
                // erase step.
                x.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null)); // Unique Id Get

                // SSR lock check, PPB clear and register setup run only for a program job.
                if (Parameters.JobOperation==JobOperation.Program)
                {
                    // Queued before the blank-check and erase steps, so lock bits are checked and
                    // PPBs are cleared before the array is erased.
                    x.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2], null)); // Pre Region ops - check SSR lock bits
                    x.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3], null)); // Pre Region ops - unlock and clear PPBs
                    x.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[4], null)); // Pre Region ops - status and configuration registers
                }

                // Blank check
                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 2)  // if blank check selected
                {
                    // Values 2, 3 and 4 blank-check region 1, the secure silicon region.
                    x.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 1 })); // set regions to blanks
                }
                // new int[1] is a one-element array holding 0, so this step and the final blank
                // check target region 0 only.
                if (jobBceProcessEnum == 4 && enabledRegions != null && enabledRegions.Contains(0))
                {
                    x.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null, new int[1]));  // fully check all regions first.     
                }
                // && binds tighter than ||, so the region 0 test applies only to value 4. Values 3
                // and 1 queue the erase even when region 0 is not enabled or enabledRegions is
                // null, and in a verify job as well.
                if (jobBceProcessEnum == 4 && enabledRegions != null && enabledRegions.Contains(0) || jobBceProcessEnum == 3 || jobBceProcessEnum == 1)  // Do erase now.
                {
                    x.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));  // if user wanted to do full check, erase all after check completed.                    
                }
                // Blank check
                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 2)  // if blank check selected
                {
                    // Runs after any erase, so region 0 is checked in its post-erase state.
                    x.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[1]));
                }

                // In the program and verify flow, an empty or null region list queues no transfers
                // and does not throw, unlike the read flow.
                if (enabledRegions != null && enabledRegions.Length > 0)  // if any regions are enable Queue up the regions.
                {
                    // JobOperation was set just above to Program or Verify only, so these two
                    // cases cover every value reaching this switch.
                    switch (Parameters.JobOperation)
                    {
                        case JobOperation.Program:
                            // Add regions as one big write followed by one big read. This allows them to be processed
                            x.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            // The Verify step reuses the same region array after the whole Program
                            // step, so regions are read back only after every region has been
                            // written.
                            x.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;

                        case JobOperation.Verify:
                            // Add regions as one big read
                            x.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }

                }
            } // All of this is the program and verify flow.

            else if (type == ExecutionFlowType.ReadFlow)
            {
                // The read flow runs neither the erase nor the pre-region register setup, only the
                // ID check, the unique ID read and the read.
                Parameters.JobOperation = JobOperation.Read;
                // Index 1 is used directly because index 0, the ID check, was already queued above
                // for every flow.
                x.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null)); // Unique Id Get
                if (enabledRegions != null && enabledRegions.Length > 0)  // if any regions are enable Queue up the regions.
                {
                    x.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));  // Read Operation 
                }
                else
                {
                    // The read flow needs at least one region. With none, the job is stopped here
                    // before any post-region operation is queued.
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.NoActiveRegionsFlagged, $"ConstructOperationQueue has been called without a region enabled.");
                }
            }

            foreach (var Ops in PostRegionOperations)
            {
                // In the read flow, every post-region operation is queued even if it is disabled.
                // In the program and verify flow, only enabled ones are queued.
                if (Ops.Enabled || (type == ExecutionFlowType.ReadFlow))
                {
                    // Each entry carries no region list; each operation was built with Parameters
                    // in Init and works from that shared state.
                    x.Enqueue(new DriverOperation(DriverOperationType.Run, Ops, null)); 
                }
            }

            // The queue is returned without being run, but Parameters.JobOperation has already
            // been changed as a side effect of building it.
            return x;
        }
        

        /// <summary>
        /// Warns when an erase is selected with a verify only job and validates the operation lists.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns>result of the operation lists validation</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            Int32 jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);


            // Only the verification-only job type triggers the warning. Values 1, 3 and 4 are the
            // ones that can queue an erase step in ConstructOperationQueue, which does not skip
            // the erase for verify jobs.
            if (Convert.ToInt32(JobProcessEnum) == (int)JobProcessType.VerificationOnly)
            {
                if (jobBceProcessEnum == 3 || jobBceProcessEnum == 1 || jobBceProcessEnum == 4)
                {
                    // Code 200 is a warning only: it is added to errors but does not change the
                    // returned value, which comes from ValidateOperations alone.
                    errors.Add(new DriverValidationError(200, $"Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }



    } // end of class
}
