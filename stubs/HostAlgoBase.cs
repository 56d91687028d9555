// Stand-in for the programmer host SDK's algorithm base classes (AlgoDioBase).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase
{
    /// <summary>
    /// Device facts of one job for CollectDeviceInfo: what identifies the device and its status.
    /// </summary>
    public class AlgoFpgaDeviceInfo<TIdentity, TStatus>
    {
        public AlgoFpgaDeviceInfo(TIdentity deviceIdentity, TStatus deviceStatus)
        {
            DeviceIdentity = deviceIdentity;
            DeviceStatus = deviceStatus;
        }

        public TIdentity DeviceIdentity { get; }
        public TStatus DeviceStatus { get; }
    }
}

namespace AlgoDioBase
{
    /// <summary>
    /// Base of every algorithm. The host sets FpgaApi, DutId, DataWidth, DataMode, EraseTimeoutMs and
    /// BlankState before Init, and JobProcessEnum and JobBceProcessEnum before Validate.
    /// </summary>
    public abstract class BaseAlgo
    {
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public bool HasResetPin { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public int DriverId { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public long NumUserPages { get; set; }
        public long PageSize { get; set; }
        public byte[] ChipId { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public int DutId { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public byte BlankState { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }

        public IAlgoFpgaV04 FpgaApi { get; set; }
        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }

        public object JobProcessEnum { get; set; }
        public object JobBceProcessEnum { get; set; }

        public AlgoDioBase.StdOperations.FlashOperationCrc32 FlashCrc32 { get; set; }
        public AlgoDioBase.StdOperations.FlashOperation Flash { get; set; }
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();
        public IRun EraseOperation { get; set; }

        public abstract void Init();

        /// <summary>
        /// Device facts gathered by the last job, as JSON.
        /// </summary>
        public virtual string CollectDeviceInfo()
        {
            return "{}";
        }

        /// <summary>
        /// Returns true when an error stops the job.
        /// </summary>
        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Validates every operation of the lists; true when any of them reports an error.
        /// </summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            bool failed = false;
            foreach (IRun operation in operationLists.SelectMany(list => list))
            {
                failed |= operation.Validate(errors);
            }
            return failed;
        }

        protected int CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return (deviceId << 12) | ((version & 0xF) << 8) | ((algoTypeVersion & 0xF) << 4) | (algoFlavor & 0xF);
        }

        protected List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        protected List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        private static List<string> SplitList(string text)
        {
            return (text ?? "").Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
        }
    }

    /// <summary>
    /// Settings shared by the regions and operations of one algorithm.
    /// </summary>
    public class StdSpiAlgorithmSettings
    {
        public int DutId { get; set; }
        public long PageSize { get; set; }
        public long NumUserPages { get; set; }
        public long OtpPageSize { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public int InitTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }
        public byte StatusRegisterMask { get; set; }
        public bool Support4ByteAddressing { get; set; }
        public byte[] UniqueId { get; set; }
        public JobOperation JobOperation { get; set; }
    }
}
