using AlgoApi;
using MelmeTro.AlgoS25FL128P;
using AlgoDioBase.StdOperations;
using Foundation = AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;


namespace MelmeTro.AlgoS25FLxxP
{
    /// <summary>
    /// The Algo driver for the S25FLxxP series products
    /// </summary>
    public class AlgoS25FLxxP : AlgoS25FL128P.AlgoS25FL128P
    {
        /// <summary>
        /// The OTP memory region
        /// </summary>
        public AlgoS25FLxxPOtp Otp;
        
        /// <summary>
        /// Settings specific to the S25FLxxP series
        /// </summary>
        public AlgoS25FLxxPAlgorithmSettings Parameters;

        /// <summary>
        /// Creates a new instance of the <see cref="AlgoS25FLxxP"/> class
        /// </summary>
        public AlgoS25FLxxP()
        {
            // These descriptive strings and IDs feed into the driver catalog; DriverId is derived
            // from four of them below, so changing DeviceId, Version, AlgoTypeVersion or
            // AlgoFlavor changes the driver identity.
            Name = "Cypress Support";
            DriverFeature = "Status 1, Configuration 1, Otp Area";
            Keywords = "Serial NOR Flash";
            Manufacturer = Foundation.ManufacturerList.Spansion;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 60298;
            MemorySize = "128-MBit";
            DeviceMenuName = "S25FL129POXMFI00";
            PartNamesString = "S25FL129POXMFI00,S25FL129POXMFV00";
            DevicePackage = "SO16";
            AdapterListString = "130106";

            // S25FL129P
            SectorSize = S25XSectorSize.Sectors64Kb;
            // 65536 pages of 256 bytes each gives 16,777,216 bytes, which matches the 128-Mbit
            // MemorySize string.
            NumUserPages = 65536;
            // Expected ID bytes that IdCheckOperation compares against the device at the start of
            // every DriverOperation job.
            ChipId = new byte[] { 0x01, 0x20, 0x18 };
            // Default register images. With both at zero, the clear and final register steps aim
            // at an all-zero state unless the user changes them.
            StatusReg = 0x00;
            ConfigurationReg = 0x00;

            // The cast sets the value 330 as an IoVoltage enum; the value is not range-checked
            // against the named members here.
            IoVoltage = (VoltageLevel)330;

            // Must run after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned, or
            // the ID is computed from default values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);


            // Page size is in bytes and is copied into Parameters in Init; the flash page count
            // assumes this value of 256.
            PageSize = 256;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Mhz50;



            // Device Register Description
            FootNotes = "Device Register description:\r\n";
            // The footnotes are built before SectorSize changes at runtime, so the bit 2 text
            // reflects only the SectorSize set in this constructor.
            FootNotes += "Status Register 1:\r\n";
            FootNotes += "  Bit        Name                            Settings:    \r\n";
            FootNotes += "   7         Status Reg Write Disable(SRWD)  0: No Protection(Default), 1: Locks state of SRWD, BP, and Configuration Register-1 bits\r\n";
            FootNotes += "   6         Programming Error               (Default 0) Read Only\r\n";
            FootNotes += "   5         Erase Error                     (Default 0) Read Only\r\n";
            FootNotes += "  4-2        BP[2:0]                         (Default 000) See Protected Area table\r\n";
            FootNotes += "   1         Write Enable Latch              (Default 0) Read Only\r\n";
            FootNotes += "   0         Write In Progress               (Default 0) Read Only\r\n";
            //Configuration Register 1
            FootNotes += "\r\nConfiguration Register 1:\r\n";
            FootNotes += "  Bit        Name                            Settings:    \r\n";
            FootNotes += "  7-6        Not Used                        (Default 0) Not Used\r\n";
            FootNotes += "   5         BP Start (TBPROT)               0: BP starts at top(Default), 1: BP starts at bottom(OTP)\r\n";
            FootNotes += "   4         Not Used                        (Default 0) Not Used\r\n";
            FootNotes += "   3         BP Non-Volatile (BPNV)          0: BP is Non-Volatile(Default), 1: BP is Volatile(OTP)";
            // Bit 2 has a meaning only for the 64 KB sector layout; this matches the 0x2E versus
            // 0x2A configuration mask chosen in Init.
            if (SectorSize == S25XSectorSize.Sectors64Kb)
            {
                FootNotes += "\r\n   2         Pram sector Location (TBPRAM)   0: 4Kb sectors at bottom(Default), 1: 4Kb sectors at top(OTP)";
            }
            else
            {
                FootNotes += "\r\n   2         Not Used                        (Default 0) Not Used";
            }
            FootNotes += "\r\n   1         Quad I/O Mode                   0: Disabled(Default), 1: Enabled\r\n";
            FootNotes += "   0         BP Lock status (FREEZE)         (Volatile)\r\n";

            FootNotes += "\r\nOTP Regions:\r\n";
            // The footnote text is shown to the user as written; the lock byte addresses in
            // LockByteAddress and AlgoS25FLxxPOtp are the code's source for the layout.
            FootNotes += "The OTP Regions are separately addressable from the main array and consists of two 8-byte (ESN), thirty 16-byte, and one 10-byte\r\n";
            FootNotes += "regions that can be individually locked. Data written to the byte at address 0x101 in the OTP region will ignored.";

            // Pin resource names are passed to the host as opaque strings.
            PinResourceFilter = new[] { "EX1&SKIP", "EX9&SKIP", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18&SKIP" };

            AlgoVersioning = new Foundation.AlgoVersioning("spi_V02");
        }

        /// <summary>
        /// Device Register - Status Register - Used for the Power Up and Power Down Operations
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.HexadecimalString)]
        public byte StatusReg { get; set; }

        /// <summary>
        /// Device Register - Configuration Register - Used for the Power Up and Power Down Operations
        /// </summary>
        [Configurable("Configuration Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.HexadecimalString)]
        public byte ConfigurationReg { get; set; }


        /// <summary>
        /// Initialize any resources need to be used throughout the operation execution.
        /// </summary>
        public override void Init()
        {
            // Adapter and part name lists are parsed from the constructor strings here, so edits
            // made to those strings after construction take effect only on the next Init.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            /**************************************************************************
             ** SQspiCommand Parameter Definitions
             **
             ** string name,            Command Name
             ** uint cmd,               Command
             ** uint ifw               Instruction Field Width
             ** uint afw               Address Field Width
             ** uint afc               Address Field Count
             ** uint mfw               Mode Field Width
             ** uint mfc               Mode Field Count
             ** uint dmArray[]         Dummy bit mask array (Value = delay before first byte is shifted out)
             ** uint bpfw,             Busy Poll Field Width
             ** uint bpfc,             Busy Poll Field Count
             ** uint bpv,              Busy Poll Valid Value:
                                        0x00 = Busy polling disabled.
                                        0x01 = Busy bit status is ignored and treated as invalid.
                                        0x02 = Busy polling is a 0 to 1 transistion.
                                        0x03 = Busy polling is a 1 to 0 transistion.
                                        0x04 = Busy bit value is ignored and treated as valid.
             ** uint bpmfw,           Busy Poll Mask Field Width
             ** uint bpm,             Busy Poll Mask Value
             ** uint Ifw               Ifield feild width
             ** uint AfLoc            Address field location
             ** uint AfwIncFwidth     Address field width inclusion
             ** uint FrcefWidth       Forecite insert : field width
             ** uint sfwrnel          Serial flash wait or not-empty low

             *************************************************************************/


            SQspiCommandParameters cmdRead = new SQspiCommandParameters("Fast Read", 0x0B, 1, 1, 1, 3, 0, 8);

            // The quad read uses an address field width of 4 while the fast read uses 1; both keep
            // 3 address bytes and 8 dummy cycles.
            SQspiCommandParameters cmdReadEx = new SQspiCommandParameters("Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);

            // The trailing arguments set busy polling on page program: field width 5, count 6,
            // valid value 0xFC, and mask 0xBF.
            SQspiCommandParameters cmdWriteEx =
                new SQspiCommandParameters(
                    "Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0, 0xBF);

            // Must be created before FlashOperation, the OTP region and every operation below,
            // because each one receives this settings object.
            Parameters = new AlgoS25FLxxPAlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                OtpPageSize = 1,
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
                StatusRegisterMask = 0x9C,   // SRWD: 0x80,  BP2: 0x10,  BP1: 0x08  BP0: 0x04
                ConfigurationRegisterMask = (SectorSize == S25XSectorSize.Sectors64Kb) ? (byte)0x2E : (byte)0x2A,   // BP_start: 0x20,  Sector: 0x04  Quad Mode: 0x02
                Support4ByteAddressing = false,
                SectorSetup = (SectorSize == S25XSectorSize.Sectors64Kb) ? S25XSectorStructureType.BottomHybridConfiguration : S25XSectorStructureType.UniformSectors,
                SectorSize = SectorSize
            };

            // 1048576 bytes (1 MiB) is passed to the flash region as the maximum sub-range size,
            // in string form.
            const int maxSubSectorSize = 1048576;
            IDictionary<string, string> feature = new Dictionary<string, string>();
            feature.Add("MaxSubRangeSize", maxSubSectorSize.ToString());
            Flash = new FlashOperation("Flash", NumUserPages, feature, FpgaApi, Parameters, cmdRead, cmdReadEx, cmdWriteEx);
            MemoryRegions.Add(Flash);

            // Initialize the OTP Region
            IDictionary<string, string> otpFeature = new Dictionary<string, string>();
            // 512 OTP pages with OtpPageSize of 1 gives a 512-byte OTP region, addressed 0x000 to
            // 0x1FF. Lock byte addresses 0x214 and 0x215 lie beyond that range.
            Otp = new AlgoS25FLxxPOtp("Otp Region", 512, otpFeature, FpgaApi, Parameters);
            MemoryRegions.Add(Otp);

            PowerUp = new PowerUpOperation(FpgaApi, Parameters);
            PowerDown = new PowerDownOperation(FpgaApi, Parameters);

            // Index 0 must stay IdCheckOperation and index 1 must stay the clear step, because
            // ConstructOperationQueue reaches them by position.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApi, Parameters));
            // The clear step writes status register 0x00 and configuration clear value 0x02, which
            // turns on bit 1 (quad I/O) for the quad flash commands.
            PreRegionOperations.Add(new AlgoS25FLxxPClearStatusAndConfig(FpgaApi, Parameters, 0x00, 0x02));

            // Post operations run in list order, so the OTP lock bytes are handled before the
            // status and configuration registers are restored to 0x00.
            PostRegionOperations.Add(new AlgoS25FLxxPOtpLockBits(FpgaApi, Parameters));
            PostRegionOperations.Add(new AlgoS25FLxxPStatusAndConfig(FpgaApi, Parameters, 0x00, 0x00));

            EraseOperation = new AlgoS25FL128PErase(FpgaApi, Parameters);
        }


        /// <summary>
        /// Constructs a queue of operation to send to the Algo Executive.
        /// </summary>
        /// <param name="type">Indicates what type of job we are constructing</param>
        /// <param name="enabledRegions">A list of enabled regions</param>
        /// <returns>Returns a populated queue of driver operations</returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // The queue is built fresh on each call, and its order is the order the executive runs
            // the steps.
            Queue<DriverOperation> sm = new Queue<DriverOperation>();

            // Don't default to any job - if no tag found the job will default to Blank-Check/Erase/
            int jobOperation = Convert.ToInt32(JobProcessEnum);

            // A flow type other than the two cases enqueues nothing here, but the enabled post
            // operations are still appended below.
            switch (type)
            {
                // Normal Otp Blank-Check/Program/Verify Flow
                case ExecutionFlowType.ProgramVerifyFlow:

                    // If the job writes and verifies, set it for standard flash operations.
                    if (jobOperation == (int)RunOperationsEnum.All)
                        Parameters.JobOperation = JobOperation.Program;
                    else  // Otherwise only otp region operations.
                        Parameters.JobOperation = JobOperation.Verify;

                    // Id Check
                    // Regardless of region enable state.
                    sm.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));

                    // Standard Flash Operations if applicable.
                    if (Parameters.JobOperation == JobOperation.Program)
                    {
                        // Clear Status and Configuration Register
                        sm.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));
                    }

                    // Erase and blank-check steps are queued before the write, verify or read
                    // steps, and wrap the erase between an OTP blank check and a Flash blank check.
                    int jobBceOperation = Convert.ToInt32(JobBceProcessEnum);
                    // Blank-check the OTP region before the erase operations
                    if (jobBceOperation == (int)BceRunOperationsEnum.ForceErase ||
                         jobBceOperation == (int)BceRunOperationsEnum.Erase ||
                         jobBceOperation == (int)BceRunOperationsEnum.BlankCheck)
                    {

                        // Only ForceErase, Erase and BlankCheck blank-check the OTP region;
                        // BlankCheckOnly queues an Erase without this check.
                        sm.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new[] { (int)RegionMaskEnum.Otp }));
                    }
                    // Blank-Check the flash region for a forced erase
                    if (jobBceOperation == (int)BceRunOperationsEnum.ForceErase && enabledRegions != null && enabledRegions.Contains((int)RegionMaskEnum.Flash))
                    {
                        // This blank check runs only for ForceErase when Flash is enabled.
                        sm.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null, new[] { (int)RegionMaskEnum.Flash }));
                    }
                    // Erase operation
                    if ((jobBceOperation == (int)BceRunOperationsEnum.ForceErase && enabledRegions != null && enabledRegions.Contains((int)RegionMaskEnum.Flash)) ||
                            jobBceOperation == (int)BceRunOperationsEnum.Erase ||
                            jobBceOperation == (int)BceRunOperationsEnum.BlankCheckOnly)
                    {
                        // With BlankCheckOnly, an Erase step is queued even though no region
                        // blank check happens around it.
                        sm.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                    }
                    // Blank-check the flash region after the erase
                    if (jobBceOperation == (int)BceRunOperationsEnum.ForceErase ||
                        jobBceOperation == (int)BceRunOperationsEnum.Erase ||
                        jobBceOperation == (int)BceRunOperationsEnum.BlankCheck)
                    {
                        // The Flash region is checked in its erased state before the write and verify steps that
                        // follow.
                        sm.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new[] { (int)RegionMaskEnum.Flash }));
                    }

                    // ER22 - Only write, verify and erase operations - No program or verify calls
                    if ((enabledRegions == null) || (enabledRegions.Length <= 0)) break;

                    // Job values other than All and Verify add no memory step, and the queue then
                    // holds only the ID check, register steps, erase steps and post steps.
                    switch (jobOperation)
                    {

                        // Write
                        case (int)RunOperationsEnum.All:
                            // Write
                            sm.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            // Verify after Write
                            sm.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            // Verify is queued right after write for the same regions.
                            break;

                        // Verify
                        case (int)RunOperationsEnum.Verify:
                            // A verify-only job runs without the register clear step, because
                            // JobOperation is Verify in that case.
                            sm.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }

                    // The enabledRegions guard above breaks out of the outer switch, so the post
                    // operations are still queued when no region is enabled.
                    break;

                // Otp Read Operation
                case ExecutionFlowType.ReadFlow:

                    // Set to Read so that read jobs do not carry over the job mode from an earlier
                    // DriverOperation run.
                    Parameters.JobOperation = JobOperation.Read;

                    // This operation is not executed from Job File; goes through the
                    // read operation when user executes only read and verify jobs on the GUI.
                    if ((enabledRegions != null) && (enabledRegions.Length > 0))
                    {
                        // A read needs at least one region; a null or empty list throws instead of
                        // queuing nothing.
                        sm.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                    }
                    else
                    {
                        // Need at least the OTP region
                        throw new ViperException(Foundation.ErrorCodes.InvalidConfigurableValue, "ConstructOperationQueue has been called without a region enabled.");
                    }

                    // Reading does not erase, so no blank check is queued here.
                    break;

            }  // end of outer switch

            //Post
            //Lock protect in Post
            foreach (IRun postOperation in PostRegionOperations)
            {
                // For read flows every post operation is queued, even one that is disabled, so the
                // register restore and OTP lock step also run after a read.
                if (postOperation.Enabled || type == ExecutionFlowType.ReadFlow)
                {
                    // Post operations are passed the operation object directly, not a region list.
                    sm.Enqueue(new DriverOperation(DriverOperationType.Run, postOperation, null));
                }
            }

            // The caller gets the queue in execution order.
            return sm;
        }

        /// <summary>
        /// Validates algorithm state.
        /// </summary>
        /// <param name="errors">Collection of algorithm state errors. If this method completes successfully this collection will be empty.</param>
        /// <returns>True if algorithm state passed validation, false otherwise.</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // This variable holds the blank-check/erase selection, not the run job, despite its
            // name.
            int jobOperation = Convert.ToInt32(JobBceProcessEnum);

            // The selection only raises a warning and is not rejected; the erase still runs with a
            // Verify job.
            if (Convert.ToInt32(JobProcessEnum) == (int)RunOperationsEnum.Verify)
            {
                if (jobOperation == (int)BceRunOperationsEnum.Erase ||
                    jobOperation == (int)BceRunOperationsEnum.BlankCheckOnly ||
                    jobOperation == (int)BceRunOperationsEnum.ForceErase)
                {
                    // WarnPropertyValue is used so the user sees the warning without the job being
                    // blocked by this check.
                    errors.Add(new DriverValidationError((int)Foundation.ErrorCodes.WarnPropertyValue,
                                                       "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }

            // The base validation result decides the return value; the warning above does not
            // change it.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
