//******************************************************************************
// Cypress AlgoS25FL064L
//******************************************************************************
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    /// <summary>
    ///   An algorithm that represents the Cypress S25FL064LABNFM00 device
    /// </summary>
    public partial class AlgoS25FL064L : BaseAlgo, IDriverOperationQueue
    {
        #region Declarations

        /// <summary>
        /// The four security register regions are created in Init and each added to MemoryRegions
        /// right after it is built.
        /// </summary>
        public AlgoS25FLSecurityRegister SecurityRegister1;
        public AlgoS25FLSecurityRegister SecurityRegister2;
        public AlgoS25FLSecurityRegister SecurityRegister3;
        public AlgoS25FLSecurityRegister SecurityRegister4;
        public AlgoS25FL064LAlgorithmSettings Parameters;

        /// <summary>
        /// Passed to the erase operation, which multiplies it by OtpPageSize to get the length of
        /// each security register erase.
        /// </summary>
        protected uint NumberOfOtpRegionPages { get; set; }

        public AlgoS25FL064LData AlgoS25FlData { get; set; }

        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadOnly,
            "See Notes for more info... ", ConfigurationPresentation.Text)]
        public byte StatusReg { get; set; }

        [Configurable("Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadOnly,
            "See Notes for more info... ", ConfigurationPresentation.Text)]
        public byte ConfigReg1 { get; set; }

        /// <summary>
        /// Bits 2 to 5 select the security registers being programmed; set when the queue is built.
        /// </summary>
        public byte OtpDataFlags { get; set; }

        /// <summary>
        /// The password the password operation publishes for the IBL clear operation.
        /// </summary>
        public byte[] Password { get; set; }

        /// <summary>
        /// The user's SRP1 configuration, checked against the IRP mode.
        /// </summary>
        public byte UserSRP1 { get; set; }

        #endregion
        /// <summary>
        /// Sets the device description only. Command structures, regions and operations are not
        /// built until Init runs.
        /// </summary>
        public AlgoS25FL064L()
        {
            Name = "Cypress Support";
            DriverFeature = "Status 1, Configuration 1, Security Registers";
            Keywords = "Serial NOR Flash";
            Manufacturer = ManufacturerList.Infineon;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            ReleaseStatus = DriverReleaseStatus.Released;
            DeviceId = 0xbc31;
            MemorySize = "64-MBit";
            DeviceMenuName = "S25FL064LABNFM010";
            PartNamesString = "S25FL064LABNFI01,S25FL064LABNFV01,S25FL064LABNFA01,S25FL064LABNFB01,S25FL064LABNFM01";
            DevicePackage = "WSON8";
            AdapterListString = "120117,220117";
            // 0x8000 pages of 256 bytes make 8 MiB, the 64-Mbit array. Erase walks this in 64 KB
            // sectors, 128 sectors in all.
            NumUserPages = 0x8000;
            // Init copies this into Parameters, and the ID check compares it byte for byte with
            // the 9Fh response. Its length sets how many ID bytes are read.
            ChipId = new byte[] { 0x01, 0x60, 0x17 };
            NumberOfOtpRegionPages = 4;
            IoVoltage = VoltageLevel.Vcc330;
            StatusReg = 0;
            ConfigReg1 = 0;
            // Repeats the assignment made a few lines above and leaves the value unchanged.
            IoVoltage = VoltageLevel.Vcc330;
            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor must all be set before this call.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            PageSize = 256;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Clock33MHz;
            FootNotes = "Device Register description:\r\n" +
                        "Status Register 1:\r\n" +
                        "  Bit        Name                                       Settings:    \r\n" +
                        "   7         Status Register Protect 0(SRP0)            0: No Protection(Default), 1: Locks state of SRWD, BP, and Configuration Register-1 bits\r\n" +
                        "   6         Sector/Block Protect(SEC)                  0: BP2-BP0 protect 64kB blocks(Default), 1: BP2-BP0 protect 4kB sectors\r\n" +
                        "   5         Top or Bottom Relative Protection(TBPROT)  0: BP starts at top (High address) (Default), 1: BP starts at bottom (Low address)\r\n" +
                        "  4-2        BP[2:0]                                    (Default 000) See Protected Area table\r\n" +
                        "   1         Write Enable Latch(WEL)                    (Default 0) Read Only\r\n" +
                        "   0         Write In Progress(WIP)                     (Default 0) Read Only\r\n" +
                        "\r\n" +
                        "Configuration Register 1:\r\n" +
                        "  Bit        Name                                       Settings:    \r\n" +
                        "   7         Suspend Status(SUS)                        (Default 0) Read Only\r\n" +
                        "   6         Complement Protection(CMP)                 0: Normal Protection Map(Default), 1: Inverted Protection Map\r\n" +
                        " 5-2         Security Region Lock Bits(LB[3:0])         0: Security Region not locked(Default), 1: Security Region permanently locked\r\n" +
                        "   1         QUAD                                       0: Dual or Serial(Default), 1: Quad\r\n" +
                        "   0         Status Register Protect 1(SRP1)            0: Registers not protected by SRP1 after POR(Default), 1:Registers permanently locked";
            PinResourceFilter = new[]
                {
                    "EX1&SKIP", "EX9", "EX10", "EX11", "EX12",
                    "EX18&SKIP",
                }; // <<<< user defined <<<<

            AlgoVersioning = new AlgoVersioning("spi_V04");  // <<<< user defined <<<<
            AlgoS25FlData = new AlgoS25FL064LData();                    // <<<< user defined <<<<
        }


        /// <summary>
        /// Builds the command structures, the settings object, the memory regions and the
        /// operations. The order of PreRegionOperations matters because ConstructOperationQueue
        /// picks them by index 0 to 3.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Resolves to null if FpgaApi is not an AlgoFpgaApiv04, and every operation below
            // receives this reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // basic read SQSPI command structure with dummy cycle
            var rCommand = new SQspiCommandParameters(
              "Fast Read", 0x0b, 1, 1, 1, 3, 0, 8);

            // basic read SQSPI command structure with dummy cycle
            var rCommandQuad = new SQspiCommandParameters(
              "Read Quad", 0x6b, 1, 1, 4, 3, 0, 8);

            // Normal page program command programming command
            var pCommandQuad = new SQspiCommandParameters(
              "Page Programming Quad",
              0x32,
              1,
              1,
              4, // setting the dataMode overrules this!!
              3,
              0,
              0,
              5,
              6,
              0xfc, // according to S25FL064 SPIxCx6DVb 10 October 2018 Erase and Programming Performance
              0x00, // according to S25FL064 SPIxCx6DVb 10 October 2018 Erase and Programming Performance
              0xbf); // according to S25FL064 SPIxCx6DVb 10 October 2018 Erase and Programming Performance
            //.. See Electrical specification for readyBit, busyBit and responseMask


            // Read command for the security registers
            var srp1Command = new SQspiCommandParameters(
              "Read Security Register",
              0x48,
              1,
              1,
              1, // setting the dataMode overrules this!!
              3,
              0,
              0x8);

            // page program command for programming special pages
            var readOtpRegCommandByte = new SQspiCommandParameters(
              "Program Security Registers",
              0x42,
              1,
              1,
              1, // setting the dataMode overrules this!!
              3,
              0,
              0, // see programming examples of device
              5,
              6,
              0xfc, // according to S25FL064 SPIxCx6DVb 10 October 2018 Erase and Programming Performance
              0x00, // according to S25FL064 SPIxCx6DVb 10 October 2018 Erase and Programming Performance
              0xff); // according to S25FL064 SPIxCx6DVb 10 October 2018 Erase and Programming Performance

            // Every operation and region built below shares this one settings object, so a later
            // change to JobOperation is visible to all of them.
            Parameters = new AlgoS25FL064LAlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                OtpPageSize = 256,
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
                StatusRegisterMask = 0xfc,  // SSD-2 S25FL064LABNFM010 : no SRP1, no BP written to device
                ConfigurationRegisterMask = 0x7f, // SSD-2 S25FL064LABNFM010 : no SRP1, no SRP2, no LB/CMP written to device
                Support4ByteAddressing = false,
                SectorSetup = S25XSectorStructureType.UniformSectors,
                SectorSize = S25XSectorSize.Sectors64Kb,
            };

            // Must run after Parameters exists, because the data helper stores the reference given
            // here.
            AlgoS25FlData.Init(FpgaApiV04, Parameters);

            // Define the user pages
            IDictionary<string, string> mssInfo = new Dictionary<string, string>()
          {
            {
              "MaxSubRangeSize", "1048576"
            }
          };
            // Limits each sub-range to 1 MiB, so the 8 MiB array is handled in 8 sub-ranges.
            FlashCrc32 = new FlashOperationCrc32(
                    "Flash",
                    NumUserPages,
                    mssInfo,
                    FpgaApiV04,
                    Parameters,
                    rCommand,
                    rCommandQuad,
                    pCommandQuad);
            MemoryRegions.Add(FlashCrc32);

            // Define te OTP pages
            IDictionary<string, string> otpMssInfo = new Dictionary<string, string>()
          {
            {
              "MaxSubRangeSize", "1024"
            }
          };


            // The last argument selects the security register (0 to 3). Each region is one page
            // with a sub-range limit of 1024 bytes.
            SecurityRegister1 = new AlgoS25FLSecurityRegister(
              "Security Register 1",
              1,
              otpMssInfo,
              FpgaApiV04,
              Parameters,
              srp1Command,
              readOtpRegCommandByte,
              0); // Byte to specify the OTP page number

            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoS25FLSecurityRegister(
              "Security Register 2",
              1,
              otpMssInfo,
              FpgaApiV04,
              Parameters,
              srp1Command,
              readOtpRegCommandByte,
              1); // Byte to specify the OTP page number

            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoS25FLSecurityRegister(
              "Security Register 3",
              1,
              otpMssInfo,
              FpgaApiV04,
              Parameters,
              srp1Command,
              readOtpRegCommandByte,
              2); // Byte to specify the OTP page number

            MemoryRegions.Add(SecurityRegister3);

            SecurityRegister4 = new AlgoS25FLSecurityRegister(
              "Security Register 4",
              1,
              otpMssInfo,
              FpgaApiV04,
              Parameters,
              srp1Command,
              readOtpRegCommandByte,
              3); // Byte to specify the OTP page number

            MemoryRegions.Add(SecurityRegister4);


            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // Index 0 is always queued by ConstructOperationQueue.
            PreRegionOperations.Add(new AlgoS25FL064LIdCheckOperation(FpgaApiV04, Parameters));
            // Index 1 is queued only for an Add flow.
            PreRegionOperations.Add(new AlgoS25FL064LReadUniqueId(FpgaApiV04, Parameters));
            // Indices 2 and 3 are queued only when the Add flow resolves to a Blank job. The
            // protection check's Enabled flag starts false.
            PreRegionOperations.Add(new AlgoS25FLCheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // The last three arguments are passed unchanged to the pre-region status and
            // configuration step.
            PreRegionOperations.Add(new AlgoS25FL64LPreRegionStatusAndConfig(FpgaApiV04, Parameters,
                                                                                 AlgoS25FlData, 0, 2, 0xC3));
            PostRegionOperations.Add(new AlgoS25FL064LPostRegionStatusAndConfig(FpgaApiV04, Parameters,
                                                                                    AlgoS25FlData, 0, 0));
            // The erase operation receives the OTP page count here, and the count is used for
            // every security register erase.
            EraseOperation = new AlgoS25FL064LErase(FpgaApiV04, Parameters, NumberOfOtpRegionPages);
        }

        /// <summary>
        /// Construct Operation Queue used for profiling
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operationQueue = new Queue<DriverOperation>();
            // Job 0 is program and verify, job 1 is verify only, and any other value queues no
            // program or verify step.
            int job = System.Convert.ToInt32(JobProcessEnum);

            // The ID check is queued first in every flow, including the read flow.
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null));

            if (type == ExecutionFlowType.ProgramVerifyFlow)
            {
                // Only job 0 uses Program. Every other job, including verify only, sets JobOperation
                // to Verify, and that skips the protection and status steps below.
                Parameters.JobOperation = (job == 0) ? JobOperation.Program : JobOperation.Verify;
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null));

                if (Parameters.JobOperation == JobOperation.Program) //only when erase not required
                {
                    // Bits 2 to 5 select the security registers 1 to 4 (regions 1 to 4) being programmed.
                    OtpDataFlags = 0;
                    foreach (int region in enabledRegions ?? new int[0])
                    {
                        if (region >= 1 && region <= 4)
                        {
                            OtpDataFlags |= (byte)(0x04 << (region - 1));
                        }
                    }
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2], null));
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3], null));
                }


                // Value 4 queues a blank check report, then erase, then the blank check. Value 3 queues
                // erase and blank check. Value 1 queues only erase, and value 2 queues only the blank
                // check. Values 0 and 5 or more add none of these.
                int BceWithProtRsv = System.Convert.ToInt32(JobBceProcessEnum);   // two bits per job type BCE, WithProtRestore, ProtRsv
                if (BceWithProtRsv == 4) // blank check before the erase
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null, enabledRegions));
                }

                if ((BceWithProtRsv == 4) || (BceWithProtRsv == 3) || (BceWithProtRsv == 1))
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }
                if ((BceWithProtRsv == 4) || (BceWithProtRsv == 3) || (BceWithProtRsv == 2))
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }
            
                // If no region is enabled, the flow still runs the erase and blank check steps but
                // queues no program or verify.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (job)
                    {
                        case 0: //Programing & Verifying (with Blank Check)
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;

                        case 1: //Verifying Only
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        default:  // 2 or any other integer number
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ReadFlow)
            {
                // The read flow needs at least one enabled region and throws without one. It skips
                // every pre-region step except the ID check.
                Parameters.JobOperation = JobOperation.Read;


                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.ProgramDriverError,
                                             "ConstructOperationQueue has been called without a region enabled.");
                }
            }


            //Add Always operations:
            foreach (var oper in PostRegionOperations)
            {
                // The read flow queues every post-region operation whether or not it is enabled. The
                // program and verify flow queues only the enabled ones.
                if (oper.Enabled || (type == ExecutionFlowType.ReadFlow))
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Run, oper, null));
                }
            }

            return operationQueue;
        }


        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Uses the same encoding of JobBceProcessEnum as ConstructOperationQueue, so a value
            // of 1, 3 or 4 means an erase will be queued.
            int BceWithProtRsv = System.Convert.ToInt32(JobBceProcessEnum);

            if (System.Convert.ToInt32(JobProcessEnum) == 1)// Verifing only job
            {
                if ((BceWithProtRsv == 3) || (BceWithProtRsv == 1) || (BceWithProtRsv == 4))
                {
                    // This is only a warning with code 200 and does not stop the job.
                    errors.Add(new DriverValidationError(200, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        public override string CollectDeviceInfo()
        {
            // Shows UniqueId from Parameters. It holds data only after the unique ID has been
            // read.
            var deviceInfo = new
            {
                UniqueId = FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId)
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(new { deviceInfo });
        }
    }

    /// <summary>
    /// Derived flash specfic from the StdSpiAlgorithmSettings
    /// </summary>
    public class AlgoS25FL064LAlgorithmSettings : StdSpiAlgorithmSettings
    {
        /// <summary>
        /// Back-reference to the owning algorithm. Operations use it to read values such as
        /// OtpDataFlags.
        /// </summary>
        public AlgoS25FL064L Ref;

        public byte ConfigurationRegisterMask { get; set; }
        
        public S25XSectorStructureType SectorSetup { get; set; }
        public S25XSectorSize SectorSize { get; set; }

        public uint AutoBootRegisterMask { get; set; }

        public AlgoS25FL064LAlgorithmSettings(AlgoS25FL064L classRef)
    : base()
        {
            Ref = classRef;
        }
    }
}
