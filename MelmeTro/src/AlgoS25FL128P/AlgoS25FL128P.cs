/*
 * Describes one serial NOR flash part and builds the operations a job runs on it. The constructor
 * fills in fixed device facts. Init then builds a settings object that the flash region, power, ID
 * check, status register and erase operations all share. ConstructOperationQueue turns the job and
 * blank-check/erase choices into an ordered queue of those operations. Validate warns about a
 * verify-only job that has an erase selected. AlgoS25FL128PErase erases any hybrid 4K sectors
 * first, then erases the rest of the array in batches of large sectors, stopping at the first
 * failed batch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using Newtonsoft.Json;
using ViperExceptions;
using Logger = DataIO.Logger.DAIOLogger;

namespace MelmeTro.AlgoS25FL128P;

#region DriverDescription

/// <summary>
/// Init must run before ConstructOperationQueue, because the queue reads Parameters,
/// PreRegionOperations, PostRegionOperations and EraseOperation, which Init fills.
/// </summary>
public class AlgoS25FL128P : BaseAlgo, IDriverOperationQueue
{
    #region Globals

    public AlgoS25FL128PAlgorithmSettings Parameters;
    /// <summary>
    /// The constructor reads this to choose the footnote text, and Init reads it to choose the
    /// status register mask.
    /// </summary>
    public S25XSectorSize SectorSize;

    #endregion
    
    #region Constructor

    public AlgoS25FL128P()
    {
        Name = "Spansion Support";
        DriverFeature = "Status Register, Variable sector Size";
        Keywords = "Serial NOR Flash";
        Manufacturer = ManufacturerList.Spansion;

        // Driver Version and Device Identification
        AlgoTypeVersion = 1;
        Version = 0;
        AlgoFlavor = 0;
        DeviceId = 0xED7B;

        // Algo Properties  
        MemorySize = "128-MBit";
        DeviceMenuName = "S25FL128POXMFI01";
        PartNamesString = "S25FL128POXMFI01";
        DevicePackage = "SO16";
        AdapterListString = "130106";

        // Programmable settings
        NumUserPages = 65536;
        // Set before the FootNotes branch below reads it, so with Sectors256Kb the BP[2:0] layout
        // is the one described.
        SectorSize = S25XSectorSize.Sectors256Kb;
        ChipId = new byte[] { 0x01, 0x20, 0x18 };
        IoVoltage = VoltageLevel.V3P3;

        // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it has to
        // come after all four are assigned.
        DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

        // With 65536 user pages of 256 bytes, the array is 16,777,216 bytes, which is the 128 Mbit
        // in MemorySize.
        PageSize = 256;
        InitTimeoutMs = 3000;
        BusyTimeoutMs = 500;
        ClockSpeed = ClockFrequency.Mhz12P5;

        FootNotes = "Device Register description:\r\n" +
                    "Status Register 1:\r\n" +
                    "  Bit        Name                            Settings:    \r\n" +
                    "   7         Status Reg Write Disable(SRWD)  0: No Protection(Default), 1: Hardware Protected mode\r\n" +
                    "   6         Bit Not Used                    Bit Not Used";

        // The text for bits 5 to 2 follows the protection field width: 64Kb sectors use BP[3:0]
        // across bits 5 to 2, while the other sizes leave bit 5 unused.
        if (SectorSize == S25XSectorSize.Sectors64Kb)
        {
            FootNotes += "\r\n" +
                         "  5-2        BP[3:0]                         (Default 0000) See Protected Area table";
        }
        else
        {
            FootNotes += "\r\n" +
                         "   5         Bit Not Used                    Bit Not Used\r\n" +
                         "  4-2        BP[2:0]                         (Default 0000) See Protected Area table";
        }

        FootNotes += "\r\n" +
                     "   1         Write Enable Latch              (Default 0) Read Only\r\n   0         Write In Progress               (Default 0) Read Only";

        PinResourceFilter = new[] { "EX1&SKIP", "EX9&SKIP", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18&SKIP" };
        AlgoVersioning = new AlgoVersioning("spi_V04");
    }

    #endregion

    #region User defined

    public override void Init()
    {
        AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
        PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
        // The operations below all take FpgaApiV04, so this cast must happen before any of them is
        // built.
        FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

        var fastReadCommand = new SQspiCommandParameters("Fast Read", 0x0b, 1, 1, 1, 3, 0, 8);
        var pageWrite = new SQspiCommandParameters("Page Programming", 0x02, 1, 1, 1, 3, 0, 0, 5, 6, 0xfc, 0, 0xff); 

        // One settings instance is shared by every operation built below, so a change made here,
        // such as JobOperation set by ConstructOperationQueue, is seen by all of them.
        Parameters = new AlgoS25FL128PAlgorithmSettings(this)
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
            OtpPageSize = PageSize,
            StatusRegisterMask = (byte)((SectorSize == S25XSectorSize.Sectors64Kb) ? 0xbc : 0x9c),
            SectorSetup = S25XSectorStructureType.UniformSectors,
            Support4ByteAddressing = false,
            SectorSize = SectorSize,
        };

        IDictionary<string, string> param = new Dictionary<string, string>();
        // The limit goes in as the string "1048576" (2^20) under the key MaxSubRangeSize, not as a
        // number.
        param.Add("MaxSubRangeSize",  "1048576");
        FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, param, FpgaApiV04, Parameters, fastReadCommand, pageWrite);
        MemoryRegions.Add(FlashCrc32);

        PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
        PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

        // ConstructOperationQueue picks these by index, so the ID check has to stay first and the
        // status register clear second.
        PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters)); // position 0
        PreRegionOperations.Add(new ClearStatusRegister(FpgaApiV04, Parameters, 0)); //position 1
        

        PostRegionOperations.Add(new StatusRegister(FpgaApiV04, Parameters, 0));

        EraseOperation = new AlgoS25FL128PErase(FpgaApiV04, Parameters);
    }

    public override string CollectDeviceInfo()
    {
        // Both objects are empty, so the result is always the JSON text {"read":{},"compare":{}}.
        var result = new
        {
            read    = new { },
            compare = new { }
        };


        return JsonConvert.SerializeObject(result);
    }

    public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
    {
        // The queue runs in the order items are enqueued. For example, job 0 with
        // blank-check/erase value 3 and regions [0] gives: ID check, clear status register, erase,
        // blank check, program, verify, then each enabled post-region operation.
        var queue = new Queue<DriverOperation>();

        // Only the integer value of the enum is compared, so its numeric mapping decides the flow.
        var jobProcess = Convert.ToInt32(JobProcessEnum);
        if (type == ExecutionFlowType.ProgramVerifyFlow)
        {
            // A job process value of 0 means program. Any other value is treated as verify.
            Parameters.JobOperation = (jobProcess == 0) ? JobOperation.Program : JobOperation.Verify;

            queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0], null)); // id check
            if (Parameters.JobOperation == JobOperation.Program)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1], null)); // clear status register
            }
    
            var bceJobProcess = Convert.ToInt32(JobBceProcessEnum);
            // Value 4 queues a blank check report before the erase, and then the erase and blank check
            // follow too.
            if (bceJobProcess == 4) //BC
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null, enabledRegions));
            }

            // Erase is queued for values 4, 3 and 1. Values outside 1–4 queue neither erase nor
            // blank check.
            if ((bceJobProcess == 4) || (bceJobProcess == 3) || (bceJobProcess == 1)) //E  BC || BCE || EO
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
            }

            // Blank check is queued for values 4, 3 and 2, so 2 checks without erasing.
            if ((bceJobProcess == 4) || (bceJobProcess == 3) || (bceJobProcess == 2)) //Verify  BCE || E || VE || VER
            { 
                queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions)); 
            }

            // With no region enabled, the program and verify flow silently skips the region steps.
            if (enabledRegions != null && enabledRegions.Length > 0)
            {
                switch (Parameters.JobOperation)
                {
                    case JobOperation.Program:
                        // A program job programs before the verify. A verify job only
                        // runs the verify.
                        queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                        queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                        break;
                    case JobOperation.Verify:
                        queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                        break;
                }
            }
        }
        else if (type == ExecutionFlowType.ReadFlow)
        {
            // The read flow always sets the job to Read, whatever the program and verify
            // flow set.
            Parameters.JobOperation = JobOperation.Read;

            if (enabledRegions != null && enabledRegions.Length > 0)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
            }
            else
            {
                // Unlike the program and verify flow, the read flow refuses to run without a
                // region.
                throw new ViperException(ErrorCodes.DriverBaseFailure, "ConstructOperationQueue has been called without a region enabled.");
            }
        }

        // Post-region operations always come last, after the region steps of either flow.
        foreach (var operation in PostRegionOperations)
        {
            // In the program and verify flow only enabled post-region operations are queued. In the
            // read flow they are all queued, whatever Enabled says.
            if (operation.Enabled || type == ExecutionFlowType.ReadFlow)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, operation, null));
            }
        }

        return queue;
    }

    public override bool Validate(ref Collection<DriverValidationError> errors)
    {
        // The same numeric values as ConstructOperationQueue are read, but only job value 1 is
        // checked here, so any other non-zero verify value gets no warning.
        int jobProcess = Convert.ToInt32(JobProcessEnum);
        int bceJobProcess = Convert.ToInt32(JobBceProcessEnum);

        if (jobProcess == 1)
        {
            if ((bceJobProcess == 3) || (bceJobProcess == 1) || (bceJobProcess == 4)) //Sections, verify - can't use E|BCE|BC 
            {
                // Code 200 is added to the list as a warning. The return value still comes only
                // from ValidateOperations.
                errors.Add(new DriverValidationError(200, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
            }
        }

        return ValidateOperations(ref errors,
            PreRegionOperations,
            PreRegionOperationsSet2,
            PostRegionOperations,
            PostRegionOperationsSet2);
    }


    #endregion
}

#endregion
#region Algo Specific Class Descriptions

public class AlgoS25FL128PAlgorithmSettings : StdSpiAlgorithmSettings
{
    /// <summary>
    /// A back-reference to the driver that built these settings, set once in the constructor.
    /// </summary>
    public AlgoS25FL128P Ref;

    public AlgoS25FL128PAlgorithmSettings(AlgoS25FL128P classRef)
    {
        Ref = classRef;
    }

    #region Flash Section

    public S25XSectorStructureType SectorSetup { get; set; }
    public S25XSectorSize SectorSize { get; set; }

    #endregion
}

#endregion

#region Operations
[Serializable]
public class AlgoS25FL128PErase : IRun
{
    #region Globals

    private IAlgoApi _api;
    private AlgoS25FL128PAlgorithmSettings _parms;

    #endregion

    #region Constructor

    public AlgoS25FL128PErase(IAlgoApi api, AlgoS25FL128PAlgorithmSettings parms)
    {
        _api = api;
        _parms = parms;
    }

    #endregion

    #region IRun Members

    // The driver may want to set this in the constructor so the operation is
    //  always on or always off (updates may then be made in the validate method instead)
    private bool _enabled = true;

    /// <summary>
    /// The operation reports itself as optional and as one that changes the device, and its runs
    /// are not forced to be serial.
    /// </summary>
    public bool Optional => true;

    public bool Enabled
    {
        get { return _enabled; }
        set { _enabled = value; }
    }

    public string Name => "S25FL128P-Erase";

    public bool ModifiesDevice => true;
    public bool RunSerial => false;

    protected static readonly Logger Logger = DAIOLogManager.GetCurrentClassLogger();
    #endregion

    public void Run()
    {
        System.Console.WriteLine(" *** Device Erase Operation() ");

        // Both commands share the same trailing arguments. Only the opcode and the name differ:
        // 0x20 for 4K sectors and 0xD8 for large sectors.
        SQspiCommandParameters eraseCommand4K = new SQspiCommandParameters("Erase Command - 4K", 0x20, 1, 1, 1, 3, 0, 0, 5, 6, 0xfc, 0, 0xdf); 
        SQspiCommandParameters eraseCommand256K = new SQspiCommandParameters("Erase Command - 64K or 256K", 0xD8, 1, 1, 1, 3, 0, 0, 5, 6, 0xfc, 0, 0xdf);

            if (_parms.SectorSetup == S25XSectorStructureType.BottomHybridConfiguration)
            {
                System.Console.WriteLine(" *** Device Erase Operation() - 32 x 4k Sectors at bottom ");
                _api.EraseDevice(eraseCommand4K, 32, 0x1000, 0);
                // Each EraseDevice call is followed by EndVerifyData with 20000. A failed response
                // is logged with its text and then raised as EraseFailure, so no later batch runs.
                spiApiResponse poll1  =_api.EndVerifyData(20000);
                if (poll1.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}",poll1.ResponseString);
                    throw new ViperException(ErrorCodes.EraseFailure,
                        $" Device Erase TimeOut ERROR at address 0 ");
                } 
            } 
            else if (_parms.SectorSetup  == S25XSectorStructureType.TopHybridConfiguration)
            {
                System.Console.WriteLine(" *** Device Erase Operation() - 32 x 4k Sectors at top ");
                // The 32 4K sectors take the top 128K of the array. For 65536 pages of 256 bytes,
                // 16,777,216 minus 131,072 gives a start address of 0xFE0000.
                uint address = (uint) (_parms.NumUserPages * _parms.PageSize - (512*1024)/4);
                _api.EraseDevice(eraseCommand4K, 32, 0x1000, address);
                spiApiResponse poll1  =_api.EndVerifyData(20000);
                if (poll1.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}",poll1.ResponseString);
                    throw new ViperException(ErrorCodes.EraseFailure,
                        $" Device Erase TimeOut ERROR at address 0 ");
                } 
            }
            
            // pageId counts sectors, not pages. The limit is the total bytes divided by
            // (uint)SectorSize, and the step equals the batch count passed to EraseDevice (8 for
            // Sectors256Kb, 32 otherwise), so batches never overlap. If the sector count is not a
            // multiple of the step, the last batch is issued in full anyway.
            for (uint pageId = 0;pageId< (_parms.NumUserPages * _parms.PageSize)/(uint)_parms.SectorSize ; pageId +=  (uint)(_parms.SectorSize == S25XSectorSize.Sectors256Kb ? 0x08 : 0x20))
            {
                System.Console.WriteLine(" *** Device Erase Operation() - Page count {0} ",pageId);
                // The byte address is the sector index times (uint)SectorSize, so the same enum
                // value serves as both the divisor and the sector stride.
                uint address = pageId * (uint)_parms.SectorSize;
                
                _api.EraseDevice(eraseCommand256K, (uint) (_parms.SectorSize == S25XSectorSize.Sectors256Kb ? 0x08 : 0x20), (uint)_parms.SectorSize, address);
                spiApiResponse poll1  =_api.EndVerifyData(20000);
                if (poll1.Fail)
                {
                    Logger.Info(" Erase: Info from API: {0}",poll1.ResponseString);
                    throw new ViperException(ErrorCodes.EraseFailure,
                        $" Device Erase TimeOut ERROR at address 0x{address:X} ");
                } 
            }
            
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        // Both checks always return false, whatever is in errors.
        return false;
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public byte[] GetData(byte[] data)
    {
        // not expecting data from this driver
        return null;
    }

    public byte[] PutData(byte[] data)
    {
        // not expecting data from this driver
        return null;
    }

    public string Get(string msg)
    {
        // not expecting data from this driver
        return null;
    }

    public string Put(string cmd)
    {
        // not expecting data from this driver
        return null;
    }
}
#endregion
