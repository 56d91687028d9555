using System;
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.Host;

namespace MelmeTro.Tests
{
    /// <summary>
    /// One simulated chip in the programmer socket, with the host sequencer that runs jobs on it.
    /// </summary>
    public class Bench<TAlgorithm> where TAlgorithm : BaseAlgo, new()
    {
        public Bench(ChipFamily family, byte[] chipId = null, int dies = 1)
        {
            var probe = new TAlgorithm();
            Hardware = new AlgoFpgaApiv04(new SimulatedFlashChip(family, chipId ?? probe.ChipId, probe.NumUserPages * probe.PageSize, dies));
        }

        public AlgoFpgaApiv04 Hardware { get; }
        public TAlgorithm Last { get; private set; }

        public JobResult Run(HostStep step, Dictionary<int, byte[]> images = null, int[] regions = null, int bce = 0,
            Action<TAlgorithm> settings = null)
        {
            Last = new TAlgorithm();
            return new HostSequencer(Hardware).Run(Last, step, bce, images ?? new Dictionary<int, byte[]>(), regions,
                algorithm => settings?.Invoke((TAlgorithm)algorithm));
        }

        /// <summary>
        /// Sets a property on every region and pre- or post-region operation of the algorithm that has it.
        /// </summary>
        public static void Set(BaseAlgo algorithm, string property, object value)
        {
            foreach (object owner in algorithm.MemoryRegions.Cast<object>().Concat(algorithm.PreRegionOperations).Concat(algorithm.PostRegionOperations))
            {
                owner.GetType().GetProperty(property)?.SetValue(owner, value);
            }
        }

        public static byte[] Pattern(int length, int seed)
        {
            var random = new Random(seed);
            var data = new byte[length];
            random.NextBytes(data);
            return data;
        }

        public static bool Blank(byte[] data) => data.All(b => b == 0xFF);
    }
}
