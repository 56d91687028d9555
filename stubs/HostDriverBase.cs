// Stand-in for the programmer host SDK's memory region base (DataIO.Viper.DriverBase.Driver).
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>
    /// A region of sliceCount slices of sliceSizeBytes each. Operations holds the write, read and verify
    /// operations in that order; BlankCheckOperation the blank check. Slice offsets start at firstSliceIndex.
    /// The host hands the operations at most maxTransferSize bytes at a time.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long sliceCount, long sliceSizeBytes, long addressOffset, byte defaultFill,
            long maxTransferSize, bool canSample, long firstSliceIndex, IDictionary<string, string> regionFeature)
        {
            Name = name;
            SliceCount = sliceCount;
            SliceSizeBytes = sliceSizeBytes;
            DefaultFill = defaultFill;
            MaxTransferSize = maxTransferSize;
            FirstSliceIndex = firstSliceIndex;
            RegionFeature = regionFeature ?? new Dictionary<string, string>();
        }

        public string Name { get; }
        public long SliceCount { get; }
        public long SliceSizeBytes { get; }
        public byte DefaultFill { get; }
        public long MaxTransferSize { get; }
        public long FirstSliceIndex { get; }
        public IDictionary<string, string> RegionFeature { get; }

        public List<ISliceOperation> Operations { get; } = new List<ISliceOperation>();
        public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();
    }
}
