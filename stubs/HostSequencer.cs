// Stand-in for the programmer host's job sequencer: it starts an algorithm the way the host does and
// runs its operation queue against the hardware stand-in.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.Host
{
    /// <summary>
    /// A job the user starts: a program job (program and verify), a verify-only job or a read of the regions.
    /// </summary>
    public enum HostStep
    {
        Program,
        Verify,
        Read
    }

    /// <summary>
    /// What one job did: whether it passed, the validation messages, the region data read and the device info.
    /// </summary>
    public class JobResult
    {
        public bool Passed { get; set; } = true;
        public List<DriverValidationError> ValidationErrors { get; } = new List<DriverValidationError>();
        public List<string> Steps { get; } = new List<string>();
        public Dictionary<int, byte[]> RegionData { get; } = new Dictionary<int, byte[]>();
        public string DeviceInfo { get; set; }
    }

    public class HostSequencer
    {
        private readonly AlgoFpgaApiv04 _hardware;

        public HostSequencer(AlgoFpgaApiv04 hardware)
        {
            _hardware = hardware;
        }

        /// <summary>
        /// Each step of the queue and its outcome is written here as it runs.
        /// </summary>
        public TextWriter Output { get; set; } = TextWriter.Null;

        /// <summary>
        /// Runs one job: Init, the user's settings, Validate, ConstructOperationQueue, the queue between
        /// power up and power down, then CollectDeviceInfo. images holds the data of each region by index
        /// (padded with the region's fill); a region missing from it is programmed and verified as blank.
        /// Without enabledRegions, the regions given an image are enabled, or every region for a read.
        /// </summary>
        public JobResult Run(BaseAlgo algorithm, HostStep step, int bce, IDictionary<int, byte[]> images,
            int[] enabledRegions, Action<BaseAlgo> applySettings = null)
        {
            var result = new JobResult();
            algorithm.FpgaApi = _hardware;
            algorithm.BlankState = 0xFF;
            algorithm.Init();
            applySettings?.Invoke(algorithm);
            algorithm.JobProcessEnum = step == HostStep.Verify ? 1 : 0;
            algorithm.JobBceProcessEnum = bce;

            var errors = new Collection<DriverValidationError>();
            bool invalid = algorithm.Validate(ref errors);
            foreach (DriverValidationError error in errors)
            {
                result.ValidationErrors.Add(error);
                Output.WriteLine($"Validation {error.Code}: {error.Message}");
            }
            if (invalid)
            {
                Output.WriteLine("Validation failed: the job does not run");
                result.Passed = false;
                return result;
            }

            enabledRegions ??= images.Count > 0 || step != HostStep.Read
                ? images.Keys.OrderBy(index => index).ToArray()
                : Enumerable.Range(0, algorithm.MemoryRegions.Count).ToArray();
            ExecutionFlowType flow = step == HostStep.Read ? ExecutionFlowType.ReadFlow : ExecutionFlowType.ProgramVerifyFlow;
            try
            {
                algorithm.PowerUp?.Run();
                Queue<DriverOperation> queue = ((IDriverOperationQueue)algorithm).ConstructOperationQueue(flow, enabledRegions);
                foreach (DriverOperation entry in queue)
                {
                    if (!RunEntry(algorithm, entry, images, result))
                    {
                        result.Passed = false;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Output.WriteLine($"Job failed: {e.Message}");
                result.Passed = false;
            }
            finally
            {
                algorithm.PowerDown?.Run();
            }
            result.DeviceInfo = algorithm.CollectDeviceInfo();
            return result;
        }

        private bool RunEntry(BaseAlgo algorithm, DriverOperation entry, IDictionary<int, byte[]> images, JobResult result)
        {
            if (entry.Type == DriverOperationType.Run || entry.Type == DriverOperationType.Erase)
            {
                return Report(result, entry.Type, entry.Operation.Name, false, () => ((IRun)entry.Operation).Run());
            }
            foreach (int index in entry.EnabledRegions ?? Array.Empty<int>())
            {
                MemoryRegionV4 region = algorithm.MemoryRegions[index];
                bool reportOnly = entry.Type == DriverOperationType.BlankCheckBeforeErase;
                if (!Report(result, entry.Type, region.Name, reportOnly, () => RunRegion(region, index, entry.Type, images, result)))
                {
                    return false;
                }
            }
            return true;
        }

        private bool Report(JobResult result, DriverOperationType type, string name, bool reportOnly, Action action)
        {
            string outcome;
            bool passed = true;
            try
            {
                action();
                outcome = reportOnly ? "blank" : "ok";
            }
            catch (Exception e)
            {
                passed = reportOnly;
                outcome = (reportOnly ? "not blank - " : "FAILED - ") + e.Message;
            }
            string line = $"{type,-21} {name}: {outcome}";
            result.Steps.Add(line);
            Output.WriteLine(line);
            return passed;
        }

        /// <summary>
        /// Walks the region in ranges of at most MaxSubRangeSize bytes, each in multi-slices of at most
        /// the region's transfer size.
        /// </summary>
        private void RunRegion(MemoryRegionV4 region, int index, DriverOperationType type, IDictionary<int, byte[]> images, JobResult result)
        {
            long sliceSize = region.SliceSizeBytes;
            long regionSize = region.SliceCount * sliceSize;
            long maxRange = region.RegionFeature.TryGetValue("MaxSubRangeSize", out string text) ? long.Parse(text) : regionSize;
            long slicesPerRange = Math.Max(1, maxRange / sliceSize);
            long slicesPerTransfer = Math.Max(1, Math.Min(slicesPerRange, region.MaxTransferSize / sliceSize));

            byte[] data = new byte[regionSize];
            if (type == DriverOperationType.BlankCheck || type == DriverOperationType.BlankCheckBeforeErase)
            {
                byte[] pattern = region.BlankCheckOperation[0].RepeatData;
                long patternLength = region.BlankCheckOperation[0].RepeatLength;
                for (long i = 0; i < regionSize; i++)
                {
                    data[i] = pattern[i % patternLength];
                }
            }
            else
            {
                Array.Fill(data, region.DefaultFill);
                if (type != DriverOperationType.Read && images != null && images.TryGetValue(index, out byte[] image))
                {
                    Array.Copy(image, data, Math.Min(image.Length, regionSize));
                }
            }

            ISliceOperation operation = type switch
            {
                DriverOperationType.Program => region.Operations[0],
                DriverOperationType.Read => region.Operations[1],
                DriverOperationType.Verify => region.Operations[2],
                _ => region.BlankCheckOperation[0],
            };
            var producer = operation as IProduceData;
            var consumer = operation as IConsumeData;
            bool read = type == DriverOperationType.Read;
            for (long rangeStart = 0; rangeStart < region.SliceCount; rangeStart += slicesPerRange)
            {
                long rangeEnd = Math.Min(rangeStart + slicesPerRange, region.SliceCount);
                if (read) producer.BeginRange(region, region.FirstSliceIndex + rangeStart);
                else consumer.BeginRange(region, region.FirstSliceIndex + rangeStart);
                for (long first = rangeStart; first < rangeEnd; first += slicesPerTransfer)
                {
                    long count = Math.Min(slicesPerTransfer, rangeEnd - first);
                    var slice = new MultiSlice(region.FirstSliceIndex + first, count, data.AsSpan((int)(first * sliceSize), (int)(count * sliceSize)).ToArray());
                    if (read)
                    {
                        producer.Read(slice);
                        Array.Copy(slice.Data, 0, data, first * sliceSize, slice.Data.Length);
                    }
                    else
                    {
                        _hardware.SupplyHostData(slice.Data);
                        consumer.BeginWrite(slice);
                        consumer.EndWrite(slice);
                    }
                }
                if (read) producer.EndRange();
                else consumer.EndRange();
            }
            if (read)
            {
                result.RegionData[index] = data;
            }
        }

        private class MultiSlice : IMultiSlice
        {
            public MultiSlice(long sliceOffset, long numberOfSlices, byte[] data)
            {
                SliceOffset = sliceOffset;
                NumberOfSlices = numberOfSlices;
                Data = data;
            }

            public long SliceOffset { get; }
            public long NumberOfSlices { get; }
            public byte[] Data { get; }
            public long Length => Data.Length;
        }
    }
}
