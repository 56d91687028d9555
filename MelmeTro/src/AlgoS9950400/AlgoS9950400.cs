/*
 * Sets up a driver for a two-die flash device on top of the AlgoS70FL01GS base. The constructor
 * fixes the device's identity, geometry and timing, and builds the user-facing register notes.
 * Init turns those values into one settings object, command descriptors, three memory regions and
 * ordered lists of pre-region and post-region operations. ConstructOperationQueue then picks from
 * those lists by position to build the run order for a program/verify or read job, adding blank
 * check and erase steps according to the selected BCE mode. Init must run before
 * ConstructOperationQueue, because the queue indexes PreRegionOperations 0 to 7 directly.
 */
using AlgoApi;
using MelmeTro.AlgoS70FL01GS;
using AlgoDioBase.StdOperations;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using ViperExceptions;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

#pragma warning disable CS1591

namespace MelmeTro.AlgoS9950400
{
    /// <summary>
    /// Reuses the AlgoS70FL01GS operation classes for both dies and swaps in its own classes only
    /// for PPB unlock, status/config and the ASP register.
    /// </summary>
    public class AlgoS9950400 : AlgoS70FL01GS.AlgoS70FL01GS
    {
        /// <summary>
        /// Only assigns descriptive and geometric properties here; Init reads AdapterListString,
        /// PartNamesString, PageSize and the other values later to build the real objects.
        /// </summary>
        public AlgoS9950400()
        {
            Manufacturer = ManufacturerList.Spansion;
            Name = "Spansion Support";
            DriverFeature = "Status,Configuration,Password,Data Learning, ASP Registers, Advanced Sector Protection";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 34402;
            MemorySize = "1-GBit";
            DeviceMenuName = "S99-50400";
            PartNamesString = "S99-50400";
            DevicePackage = "SO16";
            AdapterListString = "130107";
            HasResetPin = true;

            // With PageSize 512 this gives 262144 × 512 = 134,217,728 bytes (1 Gbit), and the code
            // treats half of that as one die.
            NumUserPages = 262144;
            // Comma separated bytes. Byte order is MSB first.
            ChipId = new byte[] { 0x01, 0x02, 0x20 };
            IoVoltage = VoltageLevel.V3_3;
            // Uses DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so this line must stay after
            // those four assignments.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // PageSize feeds the PPB count below and the settings built in Init, so changing it
            // changes both.
            PageSize = 512; //bytes
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.SpiClk40MHz;

            // Each register table is joined into one string with "\r\n" line breaks, and later
            // statements append more sections to the same FootNotes text.
            FootNotes = "Device Register description:" + "\r\n" +
                        "Status Register 1:" + "\r\n" +
                        "  Bit        Name                            Settings:    " + "\r\n" +
                        "   7         Status Reg Write Disable(SRWD)  0: No Protection(Default), 1: Locks state of SRWD, BP, and Configuration Register-1 bits" + "\r\n" +
                        "  4-2        BP[2:0]                         (Default 000) See Protected Area table" + "\r\n" + "\r\n" +

                        "Configuration Register 1:" + "\r\n" +
                        "  Bit        Name                            Settings:    " + "\r\n" +
                        "  7-6        LC[1:0] Latency Code            (Default 00) See Latency Code Tables" + "\r\n" +
                        "   5         BP Start (TBPROT)               0: BP starts at top(Default), 1: BP starts at bottom(OTP)" + "\r\n" +
                        "   3         BP Non-Volatile (BPNV)          0: BP is Non-Volatile(Default), 1: BP is Volatile(OTP)" + "\r\n" +
                        "   1         Quad I/O Mode                   0: Disabled(Default), 1: Enabled" + "\r\n" + "\r\n" +

                        "AutoBoot Register" + "\r\n" +
                        "  Bit        Name                            Settings:    " + "\r\n" +
                        " 31-9        AutoBoot Start Address" + "\r\n" +
                        "  8-1        AutoBoot Start Delay" + "\r\n" +
                        "   0         AutoBoot Enable                 0: Disabled(default), 1: Enabled" + "\r\n" + "\r\n" +

                        "Advanced Sector Protection Register:" + "\r\n" +
                        "  Bit        Name                            Settings:" + "\r\n" +
                        " 15-5        Reserved for future use         (Default 1) Reserved(OTP)" + "\r\n" +
                        "   4         DYB Lock Boot Bit               0 = All DYB power-up in the protected state (Permanently Enabled)" + "\r\n" +
                        "   3         PPB OTP Bit                     0 = PPB bits are OTP (Permanently Enabled)" + "\r\n" +
                        "   2         Password Protection Mode        0: Enabled(OTP), 1: Disabled(Default)" + "\r\n" +
                        "   1         Persistent Protection Mode      0: Enabled(OTP), 1: Disabled(Default)" + "\r\n" +
                        "   0         Reserved for future use         (Default 1) Reserved(OTP)" + "\r\n" + "\r\n" +

                        "Data Learning Register" + "\r\n" +
                        "  Bit        Name                            Settings:    " + "\r\n" +
                        "  7-0        Data Learning Pattern (NVDLP)   Data Learning Pattern(OTP)" + "\r\n" + "\r\n" +

                        "Password Register:" + "\r\n" +
                        "  Bit        Name                            Settings:    " + "\r\n" +
                        " 63-0        64 bit hidden password          64-bit Password (OTP)" + "\r\n" +
                        "\r\n" +

                        "1024-byte OTP Address Space (Secure Silicon Region):" + "\r\n" +
                        "    The OTP address space is divided into 32, individually lockable, 32-byte regions, indexed (31-0)." + "\r\n" +
                        "    Regions 31-1 are blank when shipped from the factory and function as 32-byte, lockable OTP areas." + "\r\n" +
                        "    Region 0 however contains a 128 bit random number and the lock bits for regions (31-0)." + "\r\n" +
                        "    The lowest 16 bytes in region 0 (address 0xF - 0x0) contain a 128 bit random number programmed by Cypress." + "\r\n" +
                        "    The next 4 bytes in region 0 (address 0x13 - 0x10) are the Lock bits for OTP regions 31-0." + "\r\n" +
                        "    The remaining 12 bytes in region 0 (address 0x1F - 0x14) are (Reserved for future use)." + "\r\n" +
                        "    Only the 4 Lock bytes in region 0 (address 0x13 - 0x10) can be programmed, any other data provided for region 0 will be ignored."
                ;

            // Each += adds a section separated from the previous text by blank lines, so the order
            // of these statements is the order the user reads them.
            FootNotes += "\r\n" + "\r\n" +
                "TBPROT:\r\n" +
                "The desired state of the TBPROT bit must be selected during the initial configuration of the device,\r\n" +
                "before the first program or erase operation on the main flash array. \r\n" +
                "The TBPROT bit must not be programmed after programming or erasing is done in the main flash array. \r\n";

            FootNotes += "\r\n" +
                "Advanced Sector Protection:\r\n" +
                "    All Persistent Protection Bits (PPB) are modified to be One Time Programmable (OTP). \r\n" +
                "    After a PPB bit is programmed, the related sector is permanently protected. PPB bits are not erasable.\r\n" +
                "    There is a Persistent Protection bit register is assigned to each 256KB block in memory.\r\n" +
                "    PPB registers default to 0xFF\r\n" +
                "    Setting the PPB register of a sector/block to 0x00 will permanently protect the data in that sector/block from modification.";

            // Passes one die's size in bytes: 262144 / 2 × 512 = 67,108,864, with uniform 256 KB
            // sectors, so the count is per die rather than for the whole device. This call reads
            // NumUserPages and PageSize, so it must follow their assignments.
            long numPpbRegisters = AlgoS70FL01GSPpbSettings.PpbRegistersCount(NumUserPages / 2 * PageSize,
                S25XSectorStructureType.UniformSectors, S25XSectorSize.Sectors256Kb);
            // If the count is N, the text reads "indexes 0 - N-1", so the range shown to the user
            // always matches the computed count.
            FootNotes += "\r\n" + "\r\n" +
                "    The device has " + numPpbRegisters + " PPB registers, indexed 0 - " + (numPpbRegisters - 1) + " on each die of the device";

            // Tells the user the accepted index syntax: single indexes, low-high ranges, and
            // comma-separated combinations of both.
            FootNotes += "\r\n" + "\r\n" +
                "    To set a single PPB register, enter its index" + "\r\n" +
                "    Example: To set PPB at index 13, enter 13" + "\r\n" + "\r\n" +

                "    To set a range of PPB registers, separate the low and high register indexes with a hyphen" + "\r\n" +
                "    Example: To set PPB at indexes 3 - 17, enter 3-17" + "\r\n" + "\r\n" +

                "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma" + "\r\n" +
                "    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47"
                ;

            FootNotes += "\r\n" + "\r\n" +
                "Password Register:" + "\r\n" +
                "The password register is OTP, attempts to reprogram or erase the register will fail." + "\r\n" +
                "If the password register of the device has already been programmed, the correct password must be provided for verification." + "\r\n" +
                "If the device is in password protection mode, the correct password must be provided to unlock programming of the Persistent Protection bits.";

            FootNotes += "\r\n" + "\r\n" + "This device may have factory lock OTP regions in Region 1, 2, and 3.";

            // The filter entries are kept exactly as given, including the "&SKIP" suffix on the
            // first one.
            PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX17", "EX18" };

            AlgoVersioning = new AlgoVersioning("spi_V04");

            // Created here but initialised only in Init, after Parameters exists, because its Init
            // call takes the settings object.
            AlgoS25FData = new AlgoS70FL01GSData();
        }

        /// <summary>
        /// Builds every object the flows need. The positions at which operations are added are
        /// relied on by ConstructOperationQueue.
        /// </summary>
        public override void Init()
        {
            // Expands the single-string lists set in the constructor into the collections the base
            // class uses.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast yields null instead of throwing when FpgaApi is not an AlgoFpgaApiv04,
            // and that value is handed to every operation below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // These descriptors are created once and shared. The flash region gets the three
            // main-array commands, and both SSR regions get the same 3-byte-address OTP read and
            // program pair.
            SQspiCommandParameters READ = new SQspiCommandParameters("Read", 0x13U, 1, 1, 1, 4, 0, 0);
            SQspiCommandParameters READ_QUAD_IO = new SQspiCommandParameters("Read Quad",
                0x6CU, 1, 1, 4, 4, 0, 8);
            SQspiCommandParameters PROGRAM_QUAD = new SQspiCommandParameters("Page Programming Quad", 0x34, 1, 1, 4, 4, 0,
                0, 5, 6, 0xFC, 0x00, 0xBF);
            SQspiCommandParameters READ_3BA = new SQspiCommandParameters("Read OTP 3 Byte Addressing", 0x4B, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters PROGRAM_3BA = new SQspiCommandParameters("Write OTP 3 Byte Addressing",
                0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xBF);


            // One settings object gathers device values and per-die layout, and it is passed to
            // every operation created below. Its constructor receives this driver.
            Parameters = new AlgoS70FL01GSAlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                NumUserPagePerDie = (uint)(NumUserPages / 2),
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                OtpPageSize = 32, // hard coded as 512*2/32, 32 regions for 2 dies
                StatusRegisterMask = 0x9C, // SR1NV
                ConfigurationRegisterMask = 0xEA, // CFR1V
                Support4ByteAddressing = false,
                SectorSetupDie0 = S25XSectorStructureType.UniformSectors,
                SectorSetupDie1 = S25XSectorStructureType.UniformSectors,
                SectorSizeDie0 = S25XSectorSize.Sectors256Kb,
                SectorSizeDie1 = S25XSectorSize.Sectors256Kb,
            };

            // Must run after Parameters is built, and before the operations that take AlgoS25FData
            // are constructed below.
            AlgoS25FData.Init(FpgaApi, Parameters);

            // The value goes in as a string because the extended-parameter dictionary maps strings
            // to strings.
            var FlashExtendedParameters = new Dictionary<string, string>
            {
                { "MaxSubRangeSize", "8388608" }
            };
            // Gets the page count for the whole device, not per die, together with the normal
            // read, quad read and quad program commands.
            Flash = new AlgoS70FL01GSFlashOperation("Flash",
                                               NumUserPages,
                                               FlashExtendedParameters,
                                               FpgaApiV04,
                                               Parameters,
                                               READ, READ_QUAD_IO, PROGRAM_QUAD);
            // Flash is added before the two SSR regions. ConstructOperationQueue treats region 0
            // as the main array and regions 1 and 2 as the OTP regions, so this Add order must
            // stay in step with those indexes.
            MemoryRegions.Add(Flash);

            // The same empty dictionary instance is given to both SSR regions.
            var SsrExtendedParameters = new Dictionary<string, string>();
            // Both SSR regions are built identically except for the die index and name. They use
            // the same descriptors, the same size argument and the same trailing byte value.
            SecureSiliconRegionDie0 = new AlgoS70FL01GSSsr("Secure Silicon Region Die 0",
                                                           32,
                                                           DieIndex.DIE_INDEX0,
                                                           SsrExtendedParameters,
                                                           FpgaApiV04,
                                                           Parameters,
                                                           READ_3BA, PROGRAM_3BA, 0xF1);
            MemoryRegions.Add(SecureSiliconRegionDie0);

            SecureSiliconRegionDie1 = new AlgoS70FL01GSSsr("Secure Silicon Region Die 1",
                                                           32,
                                                           DieIndex.DIE_INDEX1,
                                                           SsrExtendedParameters,
                                                           FpgaApiV04,
                                                           Parameters,
                                                           READ_3BA, PROGRAM_3BA, 0xF1);
            MemoryRegions.Add(SecureSiliconRegionDie1);

            // Power sequencing objects share the same API handle and settings as the region
            // operations.
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue picks these by position: 0 and 1 are the ID checks, 2 and 3
            // the unique-ID reads, 4 and 5 the PPB unlock/clear, and 6 and 7 the status/config
            // steps. Inserting or reordering an Add here shifts which step runs.
            PreRegionOperations.Add(new AlgoS70FL01GSIdCheckOperation(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PreRegionOperations.Add(new AlgoS70FL01GSIdCheckOperation(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            PreRegionOperations.Add(new AlgoS70FL01GSReadUniqueId(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PreRegionOperations.Add(new AlgoS70FL01GSReadUniqueId(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            PreRegionOperations.Add(new AlgoS9950400UnlockAndClearPPB(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX0));
            PreRegionOperations.Add(new AlgoS9950400UnlockAndClearPPB(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX1));
            // The trailing 0 and 2 arguments are passed unchanged, and the same pair is used for
            // both dies.
            PreRegionOperations.Add(new AlgoS9950400PreRegionStatusAndConfig(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX0, 0, 2));
            PreRegionOperations.Add(new AlgoS9950400PreRegionStatusAndConfig(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX1, 0, 2));

            // Seven post-region steps for die 0 are added first, and then the same seven for die
            // 1. The queue runs them in this order.
            PostRegionOperations.Add(new AlgoS70FL01GSSsrLockBits(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX0));
            // Here the trailing arguments are 0 and 0, unlike the pre-region status/config steps,
            // which get 0 and 2.
            PostRegionOperations.Add(new AlgoS9950400PostRegionStatusAndConfig(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0, AlgoS25FData, 0, 0));
            PostRegionOperations.Add(new AlgoS70FL01GSPpbSettings(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PostRegionOperations.Add(new AlgoS70FL01GSDataLearningRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0, 0));
            PostRegionOperations.Add(new AlgoS70FL01GSPasswordRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PostRegionOperations.Add(new AlgoS9950400AspRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));
            PostRegionOperations.Add(new AlgoS70FL01GSAutoBootRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX0));


            PostRegionOperations.Add(new AlgoS70FL01GSSsrLockBits(FpgaApiV04, Parameters, AlgoS25FData, DieIndex.DIE_INDEX1));
            PostRegionOperations.Add(new AlgoS9950400PostRegionStatusAndConfig(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1, AlgoS25FData, 0, 0));
            PostRegionOperations.Add(new AlgoS70FL01GSPpbSettings(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            PostRegionOperations.Add(new AlgoS70FL01GSDataLearningRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1, 0));
            PostRegionOperations.Add(new AlgoS70FL01GSPasswordRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            PostRegionOperations.Add(new AlgoS9950400AspRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));
            PostRegionOperations.Add(new AlgoS70FL01GSAutoBootRegister(FpgaApiV04, Parameters, DieIndex.DIE_INDEX1));

            // A single erase object is used for the whole device. The queue adds it as one Erase
            // step without a region list.
            EraseOperation = new AlgoS70FL01GSErase(FpgaApiV04, Parameters);
        }

        /// <summary>
        /// Serialises the two unique IDs held on Parameters. Newtonsoft emits the anonymous objects
        /// as {"J_ID":{"DIE0_ID":...,"DIE1_ID":...},"DEVICE_PART_ID":{}}, and the empty anonymous
        /// type becomes an empty JSON object.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // Both buffers are converted with an empty first argument, so die 0 and die 1 are
            // formatted the same way.
            string die0UniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            string die1UniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueIdDie1);

            var data = new
            {
                J_ID = new
                {
                    DIE0_ID = die0UniqueId,
                    DIE1_ID = die1UniqueId
                },

                DEVICE_PART_ID = new
                {
                }
            };

            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Gets the operations queue for a given flow type
        /// </summary>
        /// <param name="type">The type of execution flow</param>
        /// <param name="enabledRegions">The regions to be enabled</param>
        /// <returns>The operations queue</returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Example: ProgramVerifyFlow with ProgrammingOnly, EraseBlankCheckProgram and regions
            // {0,1} queues Run pre 0-7, BlankCheck {1,2}, BlankCheckBeforeErase {0}, Erase,
            // BlankCheck {0}, Program {0,1}, Verify {0,1}, and then the enabled post-region steps.
            var Operations = new Queue<DriverOperation>();

            // Both job values are converted to int and compared against int casts of the enum
            // members, so they match by numeric value.
            int jobProcessEnum = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.ProgramVerifyFlow)
            {
                // ProgrammingOnly maps to Program, and every other job process maps to Verify. The
                // switch and the check below both rely on this value.
                Parameters.JobOperation = jobProcessEnum == (int)JobProcessType.ProgrammingOnly ? JobOperation.Program : JobOperation.Verify;
                // The BCE mode alone decides the blank check and erase steps below; none of those
                // checks look at JobOperation.
                int jobBceProcessEnum = Convert.ToInt32(this.JobBceProcessEnum);

                // The ID check and unique-ID read for each die always run first in the
                // program/verify flow, whatever the job or BCE mode.
                Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                       PreRegionOperations[0]));
                Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                       PreRegionOperations[1]));
                Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                       PreRegionOperations[2]));
                Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                       PreRegionOperations[3]));

                // Pre-region operations 4 to 7 (unlock and clear PPB, then status/config, for each
                // die) run only for program jobs. A verify-only job skips them.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                           PreRegionOperations[4]));
                    Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                           PreRegionOperations[5]));
                    Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                           PreRegionOperations[6]));
                    Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                           PreRegionOperations[7]));
                }

                // For EraseBlankCheckProgram, BlankCheckProgram and EraseProgram, the OTP regions
                // are blank checked before any erase is queued.
                if (jobBceProcessEnum == (int)JobBceProcessType.EraseBlankCheckProgram ||
                    jobBceProcessEnum == (int)JobBceProcessType.BlankCheckProgram ||
                    jobBceProcessEnum == (int)JobBceProcessType.EraseProgram)
                {
                    // Blank checks regions 1 and 2 (the two per-die OTP regions) for the BCE modes
                    // that blank check. Erase is not run for erase-program itself.
                    Operations.Enqueue(new DriverOperation(DriverOperationType.BlankCheck,
                                                           null,
                                                           new int[] { 1, 2 }
                                                          ));
                }

                // With erase-blank-check-program and the main array (region 0) requested, region 0
                // is reported blank or not before the erase runs, and blank checked after it.
                if (jobBceProcessEnum == (int)JobBceProcessType.EraseBlankCheckProgram && enabledRegions != null && enabledRegions.Contains(0))
                {
                    Operations.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase,
                                                           null,
                                                           new int[] { 0 }
                                                          ));
                }

                // Because && binds tighter than ||, the region-0 requirement applies only to
                // EraseBlankCheckProgram. BlankCheckProgram and EraseOnly queue the erase whatever
                // regions are enabled.
                if (jobBceProcessEnum == (int)JobBceProcessType.EraseBlankCheckProgram && enabledRegions != null && enabledRegions.Contains(0) ||
                    jobBceProcessEnum == (int)JobBceProcessType.BlankCheckProgram ||
                    jobBceProcessEnum == (int)JobBceProcessType.EraseOnly)
                {
                    // The erase is queued even when JobOperation is Verify. Validate warns about
                    // that combination for verify-only jobs.
                    Operations.Enqueue(new DriverOperation(DriverOperationType.Erase,
                                                           EraseOperation));
                }

                if (jobBceProcessEnum == (int)JobBceProcessType.EraseBlankCheckProgram ||
                    jobBceProcessEnum == (int)JobBceProcessType.BlankCheckProgram ||
                    jobBceProcessEnum == (int)JobBceProcessType.EraseProgram)
                {
                    // Blank checks region 0 after the erase step.
                    Operations.Enqueue(new DriverOperation(DriverOperationType.BlankCheck,
                                                           null,
                                                           new int[] { 0 }
                                                          ));
                }

                // With a null or empty region list the program/verify flow simply skips this step
                // and does not throw, unlike the read flow.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (Parameters.JobOperation)
                    {
                        case JobOperation.Program:
                            // Program is always followed by a Verify over the same region array.
                            Operations.Enqueue(new DriverOperation(DriverOperationType.Program,
                                                                    null,
                                                                    enabledRegions));

                            Operations.Enqueue(new DriverOperation(DriverOperationType.Verify,
                                                                    null,
                                                                    enabledRegions));
                            break;
                        // The verify-only job queues only the verify.
                        case JobOperation.Verify:
                            Operations.Enqueue(new DriverOperation(DriverOperationType.Verify,
                                                                    null,
                                                                    enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ReadFlow)
            {
                // The read flow runs only the ID and unique-ID reads. It never runs the PPB
                // unlock or the status/config pre-steps.
                Parameters.JobOperation = JobOperation.Read;
                Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                       PreRegionOperations[0]));
                Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                       PreRegionOperations[1]));
                Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                       PreRegionOperations[2]));
                Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                       PreRegionOperations[3]));
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    Operations.Enqueue(new DriverOperation(DriverOperationType.Read,
                                                            null,
                                                            enabledRegions));
                }
                else
                {
                    // A read must have at least one region to read, so an empty or null region list
                    // is treated as an argument error.
                    throw new ViperException(ErrorCodes.ArgumentError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Post-region operations are queued in the order Init added them: all of die 0's
            // steps, then all of die 1's. In the read flow every operation is queued even if it
            // is disabled, so that every register is read back.
            foreach (IRun op in PostRegionOperations)
            {
                // Outside the read flow, disabled post-region operations are left out. For
                // example, if die 1's PPB step is disabled, a program flow skips it but a read
                // flow still queues it.
                if (op.Enabled || type == ExecutionFlowType.ReadFlow)
                {
                    Operations.Enqueue(new DriverOperation(DriverOperationType.Run,
                                                            op));
                }
            }

            // The caller gets a new queue on each call. Only Parameters.JobOperation is changed as
            // a side effect.
            return Operations;
        }

        /// <summary>
        /// Adds a warning to errors without blocking the job. The return value comes only from
        /// ValidateOperations.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Converted once here and compared by numeric value, as in ConstructOperationQueue.
            int jobBceProcessEnum = Convert.ToInt32(this.JobBceProcessEnum);

            // Only verify-only jobs are checked. A programming job with an erasing BCE mode adds
            // no message here.
            if (Convert.ToInt32(this.JobProcessEnum) == (int)JobProcessType.VerificationOnly)
            {
                // These three modes can queue an Erase step in ConstructOperationQueue regardless
                // of job type. EraseProgram is not in this list.
                if (jobBceProcessEnum == (int)JobBceProcessType.EraseOnly ||
                    jobBceProcessEnum == (int)JobBceProcessType.BlankCheckProgram ||
                    jobBceProcessEnum == (int)JobBceProcessType.EraseBlankCheckProgram
                    )
                {
                    // Code 200 and the "Warning" text mark this as advisory; the message asks the
                    // user to ignore it if the choice was intentional.
                    errors.Add(new DriverValidationError(200, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }

            // Validates the pre-region and post-region operation collections, including the second
            // sets, and its result is what Validate returns.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
