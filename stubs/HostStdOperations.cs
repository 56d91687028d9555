// Stand-in for the programmer host SDK's standard operations (AlgoDioBase.StdOperations): the main
// flash region and the power steps, doing their work through the hardware API.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDioBase.StdOperations
{
    /// <summary>
    /// The main flash array as one region of numUserPages pages: program with writeCommand, read with
    /// readCommand, verify and blank check with readCommand, or with programVerifyCommand in a program job.
    /// </summary>
    public class FlashOperation : MemoryRegionV4
    {
        public FlashOperation(string name, long numUserPages, IDictionary<string, string> regionFeature,
            IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand,
            SQspiCommandParameters programVerifyCommand, SQspiCommandParameters writeCommand)
            : base(name, numUserPages, parameters.PageSize, 0, 0xFF, numUserPages * parameters.PageSize, false, 0, regionFeature)
        {
            Operations.Add(new FlashDataOperation(api, parameters, writeCommand, writeCommand, true, name));
            Operations.Add(new FlashDataOperation(api, parameters, readCommand, readCommand, false, name));
            Operations.Add(new FlashDataOperation(api, parameters, readCommand, programVerifyCommand, false, name));
            BlankCheckOperation.Add(new FlashDataOperation(api, parameters, readCommand, programVerifyCommand, false, name));
        }
    }

    /// <summary>
    /// The main flash region the host also reports a CRC32 of.
    /// </summary>
    public class FlashOperationCrc32 : FlashOperation
    {
        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature,
            IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand,
            SQspiCommandParameters programVerifyCommand, SQspiCommandParameters writeCommand)
            : base(name, numUserPages, regionFeature, api, parameters, readCommand, programVerifyCommand, writeCommand)
        {
        }

        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature,
            IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand,
            SQspiCommandParameters writeCommand)
            : this(name, numUserPages, regionFeature, api, parameters, readCommand, readCommand, writeCommand)
        {
        }
    }

    /// <summary>
    /// One operation of the flash region: write when it modifies the device, otherwise read, verify or
    /// blank check (the blank pattern is one page of 0xFF, streamed by the host as the expected data).
    /// </summary>
    internal class FlashDataOperation : IRepeatDataV3, IProduceData
    {
        private readonly IAlgoFpgaV04 _api;
        private readonly StdSpiAlgorithmSettings _parms;
        private readonly SQspiCommandParameters _command;
        private readonly SQspiCommandParameters _programJobCommand;
        private readonly string _regionName;
        private IMemoryRegion _region;
        private byte[] _blankPage;

        public FlashDataOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters command,
            SQspiCommandParameters programJobCommand, bool modifiesDevice, string regionName)
        {
            _api = api;
            _parms = parameters;
            _command = command;
            _programJobCommand = programJobCommand;
            _regionName = regionName;
            ModifiesDevice = modifiesDevice;
            Enabled = true;
        }

        public string Name => (ModifiesDevice ? "Program " : "Verify ") + _regionName;
        public bool Enabled { get; set; }
        public bool ModifiesDevice { get; }
        public long RepeatLength { get => RepeatData.Length; set { } }

        public byte[] RepeatData
        {
            get
            {
                if (_blankPage == null)
                {
                    _blankPage = new byte[_parms.PageSize];
                    Array.Fill(_blankPage, (byte)0xFF);
                }
                return _blankPage;
            }
            set { }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _region = region;
        }

        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse response = ModifiesDevice
                ? _api.BeginWriteData(_command, slice.NumberOfSlices, _region.SliceSizeBytes, slice.SliceOffset)
                : _api.BeginVerifyData(_parms.JobOperation == JobOperation.Program ? _programJobCommand : _command,
                    slice.NumberOfSlices, _region.SliceSizeBytes, _region.SliceSizeBytes, slice.SliceOffset);
            if (response.Fail)
                throw new ViperException(ModifiesDevice ? ErrorCodes.ProgrammingError : ErrorCodes.VerifyFailed,
                    $"{_regionName} page {slice.SliceOffset}: {response.ResponseString}");
        }

        public void EndWrite(IMultiSlice slice)
        {
            spiApiResponse response = _api.EndVerifyData(9000);
            if (response.Fail)
                throw new ViperException(ModifiesDevice ? ErrorCodes.ProgrammingError : ErrorCodes.VerifyFailed,
                    $"{_regionName} {(ModifiesDevice ? "Program" : "Verify")} {response.ResponseString}");
        }

        public void Read(IMultiSlice dataSlice)
        {
            _api.ReadData(_command, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices,
                (uint)_region.SliceSizeBytes, dataSlice.Data, (uint)_parms.BusyTimeoutMs);
        }

        public void EndRange()
        {
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;
    }

    /// <summary>
    /// A standard step the host queues through the algorithm: Run does the work.
    /// </summary>
    public abstract class StdOperation : IRun
    {
        protected StdOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters)
        {
            Api = api;
            Parameters = parameters;
            Enabled = true;
        }

        protected IAlgoApi Api { get; }
        protected StdSpiAlgorithmSettings Parameters { get; }

        public abstract string Name { get; }
        public bool Enabled { get; set; }

        public abstract void Run();

        public bool Validate(Collection<DriverValidationError> errors) => false;

        /// <summary>
        /// Writes status register 1 with the write registers command and checks that it reads back.
        /// </summary>
        protected void WriteStatusRegister(byte value)
        {
            var command = new SQspiCommandParameters("Write Status Register", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFC, 0, 0xFF);
            spiApiResponse response = Api.WriteRegister(command, value, 1);
            if (response.Fail)
                throw new ViperException(ErrorCodes.ProgrammingError, $"Failed to write Status Register - {response.ResponseString}");
            CheckStatusRegister(value);
        }

        protected void CheckStatusRegister(byte expected)
        {
            byte actual = Api.ReadSpecialData(0x05, 1).ResponseData[0];
            if (actual != expected)
                throw new ViperException(ErrorCodes.VerifyFailed, $"Status Register - Expected:0x{expected:X2} - Actual:0x{actual:X2}");
        }
    }

    /// <summary>
    /// Switches the device supply on (powerOn) or off on the programmer.
    /// </summary>
    public abstract class PowerOperation : StdOperation
    {
        private readonly bool _powerOn;

        protected PowerOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters, bool powerOn) : base(api, parameters)
        {
            _powerOn = powerOn;
        }

        public override string Name => _powerOn ? "Power Up" : "Power Down";

        public override void Run()
        {
            ((AlgoFpgaApiv04)Api).SetDevicePower(_powerOn);
        }
    }

    public class PowerUpOperation : PowerOperation
    {
        public PowerUpOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters) : base(api, parameters, true)
        {
        }
    }

    public class PowerDownOperation : PowerOperation
    {
        public PowerDownOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters) : base(api, parameters, false)
        {
        }
    }

    /// <summary>
    /// Reads the JEDEC ID (0x9F) and compares it with ChipId; a mismatch stops the job.
    /// </summary>
    public class IdCheckOperation : StdOperation
    {
        public IdCheckOperation(IAlgoApi api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "ID Check";

        public override void Run()
        {
            byte[] id = Api.ReadSpecialData(0x9F, (uint)Parameters.ChipId.Length).ResponseData;
            if (!id.SequenceEqual(Parameters.ChipId))
                throw new ViperException(ErrorCodes.DevIdError,
                    $"Device ID Error - {Api.CreateStringFromBuffer("Expected: ", Parameters.ChipId)} - {Api.CreateStringFromBuffer("From Chip: ", id)}");
        }
    }

    /// <summary>
    /// Writes status register 1 with the clear value before programming and checks it.
    /// </summary>
    public class ClearStatusRegister : StdOperation
    {
        private readonly byte _clearValue;

        public ClearStatusRegister(IAlgoApi api, StdSpiAlgorithmSettings parameters, byte clearValue) : base(api, parameters)
        {
            _clearValue = clearValue;
        }

        public override string Name => "Clear Status Register";

        public override void Run()
        {
            WriteStatusRegister(_clearValue);
        }
    }

    /// <summary>
    /// Status register 1 after the regions: written and checked in a program job, checked in a
    /// verify-only job, read in the read flow.
    /// </summary>
    public class StatusRegister : StdOperation
    {
        private readonly byte _value;

        public StatusRegister(IAlgoApi api, StdSpiAlgorithmSettings parameters, byte value) : base(api, parameters)
        {
            _value = value;
        }

        public override string Name => "Status Register";

        public override void Run()
        {
            switch (Parameters.JobOperation)
            {
                case JobOperation.Program:
                    WriteStatusRegister(_value);
                    break;
                case JobOperation.Verify:
                    CheckStatusRegister(_value);
                    break;
                case JobOperation.Read:
                    System.Diagnostics.Trace.WriteLine(Api.CreateStringFromBuffer("Read - Status Register: ", Api.ReadSpecialData(0x05, 1).ResponseData));
                    break;
            }
        }
    }
}
