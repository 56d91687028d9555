/*
 * Abstract base for job tests that run programmer jobs on one simulated chip per test instance, of
 * the family the derived class passes in. Each job goes through the bench with region 0 holding
 * the main flash image and region 1 the secure silicon region. The tests then check
 * JobResult.Passed, the text of Steps and the returned RegionData. Chip contents carry over
 * between runs on the same bench, so the order of runs inside a test matters. Later runs see what
 * earlier ones programmed or erased.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.Host;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// What the S25FL-S and S25FS-S job tests share: the bench, the images, the helpers and the jobs
    /// whose steps are the same in both families.
    /// </summary>
    public abstract class FlashJobTests<TAlgorithm> where TAlgorithm : BaseAlgo, new()
    {
        protected static readonly byte[] Password = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
        protected readonly Bench<TAlgorithm> _bench;
        /// <summary>
        /// Fixed seeds give the same bytes on each run: 1024 bytes for the secure silicon region
        /// and 0x30000 bytes for the flash image.
        /// </summary>
        protected readonly byte[] _ssr = Bench<TAlgorithm>.Pattern(1024, 3);
        protected readonly byte[] _image = Bench<TAlgorithm>.Pattern(0x30000, 4);

        protected FlashJobTests(ChipFamily family)
        {
            _bench = new Bench<TAlgorithm>(family);
        }

        /// <summary>
        /// Sets each name / value pair on the algorithm and on every region and operation that has it.
        /// </summary>
        protected static void Set(TAlgorithm algorithm, params object[] pairs)
        {
            // Pairs are read as name, value; a name must be a string, and an odd count throws on
            // the missing value.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // A property missing on the algorithm is skipped here but may still be set on
                // regions and operations below.
                if (algorithm.GetType().GetProperty((string)pairs[i]) is { } property) property.SetValue(algorithm, pairs[i + 1]);
                Bench<TAlgorithm>.Set(algorithm, (string)pairs[i], pairs[i + 1]);
            }
        }

        /// <summary>
        /// Throws if the algorithm has no such property.
        /// </summary>
        protected static object Get(TAlgorithm algorithm, string property) => algorithm.GetType().GetProperty(property).GetValue(algorithm);

        /// <summary>
        /// Reads from the algorithm of the latest Run; First throws if no post-region operation has
        /// a non-null value for it.
        /// </summary>
        protected object PostValue(string property) =>
            _bench.Last.PostRegionOperations.Select(op => op.GetType().GetProperty(property)?.GetValue(op)).First(v => v != null);

        protected Dictionary<int, byte[]> Flash(byte[] image) => new Dictionary<int, byte[]> { [0] = image };

        protected Dictionary<int, byte[]> Ssr() => new Dictionary<int, byte[]> { [1] = _ssr };

        /// <summary>
        /// Runs a read job and returns what the algorithm logged.
        /// </summary>
        protected string ReadLog(System.Action<TAlgorithm> settings = null)
        {
            // Trace listeners are process-wide, so this captures everything traced while the read
            // job runs.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            Assert.True(_bench.Run(HostStep.Read, regions: new[] { 1 }, settings: settings).Passed);
            Trace.Listeners.Remove(listener);
            return log.ToString();
        }

        /// <summary>
        /// After the image is programmed: it verifies, a changed byte fails the verify, and a read gives it back.
        /// </summary>
        protected void FlashVerifiesAndReadsBack()
        {
            Assert.True(_bench.Run(HostStep.Verify, Flash(_image)).Passed);
            byte[] other = (byte[])_image.Clone();
            // Flipping bit 7 of the last byte makes the verify fail only if it covers the whole
            // image.
            other[0x2FFFF] ^= 0x80;
            Assert.False(_bench.Run(HostStep.Verify, Flash(other)).Passed);
            // The read may return more than the image, so only its first 0x30000 bytes are
            // compared.
            Assert.Equal(_image, _bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0].Take(_image.Length));
        }

        /// <summary>
        /// The settings of the erase and blank check job of EraseAndBlankChecks.
        /// </summary>
        protected virtual void EraseSettings(TAlgorithm algorithm)
        {
        }

        [Fact]
        public void EraseAndBlankChecks()
        {
            // The second bce 2 run must stop at the blank check, because the first one left the
            // flash programmed.
            Assert.True(_bench.Run(HostStep.Program, Flash(_image), bce: 2).Passed);
            JobResult notBlank = _bench.Run(HostStep.Program, Flash(_image), bce: 2);
            Assert.False(notBlank.Passed);
            Assert.StartsWith("BlankCheck            Flash: FAILED", notBlank.Steps.Last());

            // No regions are selected, yet the read below expects the whole flash to be 0xFF
            // afterwards.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], bce: 1).Passed);
            Assert.True(Bench<TAlgorithm>.Blank(_bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0]));

            Assert.True(_bench.Run(HostStep.Program, Flash(_image), bce: 3, settings: EraseSettings).Passed);
            JobResult four = _bench.Run(HostStep.Program, Flash(_image), bce: 4);
            Assert.True(four.Passed);
            Assert.Contains(four.Steps, s => s.StartsWith("BlankCheckBeforeErase Flash: not blank"));
            // The erase must be logged before the final blank check that passes.
            Assert.True(four.Steps.FindIndex(s => s.StartsWith("Erase")) < four.Steps.FindIndex(s => s.StartsWith("BlankCheck            Flash: ok")));
        }

        [Fact]
        public void SecureSiliconRegionIsProgrammedVerifiedReadAndBlankChecked()
        {
            Assert.True(_bench.Run(HostStep.Program, Ssr(), bce: 2).Passed);
            Assert.True(_bench.Run(HostStep.Verify, Ssr()).Passed);
            byte[] other = (byte[])_ssr.Clone();
            // 31 * 32 = 992, the start of the last 32-byte block of the 1024-byte region.
            other[31 * 32] ^= 0x01;
            Assert.False(_bench.Run(HostStep.Verify, new Dictionary<int, byte[]> { [1] = other }).Passed);
            // The first 32 bytes of both buffers are left out of the comparison.
            Assert.Equal(_ssr.Skip(32), _bench.Run(HostStep.Read, regions: new[] { 1 }).RegionData[1].Skip(32));
            JobResult notBlank = _bench.Run(HostStep.Program, Ssr(), bce: 2);
            Assert.False(notBlank.Passed);
            Assert.StartsWith("BlankCheck            Secure Silicon Region: FAILED", notBlank.Steps.Last());
        }
    }
}
