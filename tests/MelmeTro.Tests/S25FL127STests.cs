/*
 * Adds S25FL127S-specific tests on top of FlsTests for two device entries, one per package class.
 * Each concrete class picks its algorithm type and calls the shared SsrLockBits helper with its
 * own flag.
 */
using System.Linq;
using DataIO.Viper.Host;
using Xunit;

namespace MelmeTro.Tests
{
    public class S25FL127SWson8Tests : S25FL127STests<AlgoS25FL127S.AlgoS25FL127S>
    {
        [Fact]
        public void SsrLockBitsAreProgrammedVerifiedReadAndCheckedBeforeProgramming()
        {
            // The WSON8 entry passes true, where the BGA24 entry passes false.
            SsrLockBits(true);
        }

        [Fact]
        public void VerifyOnlyJobWithEraseSelectedWarns()
        {
            VerifyOnlyWithEraseSelectedWarns();
        }
    }

    /// <summary>
    /// Uses the AlgoS25FL127S type from the AlgoS25FS127S namespace.
    /// </summary>
    public class S25FL127SBga24Tests : S25FL127STests<AlgoS25FS127S.AlgoS25FL127S>
    {
        [Fact]
        public void SsrLockBitsAreProgrammedVerifiedAndRead()
        {
            SsrLockBits(false);
        }
    }

    /// <summary>
    /// The jobs the two S25FL127S device entries add to those of the S25FL512S: their own PPB settings,
    /// status register 2 and the sector layout it selects.
    /// </summary>
    public abstract class S25FL127STests<TAlgorithm> : FlsTests<TAlgorithm> where TAlgorithm : AlgoS25FL512S.AlgoS25FL512S, new()
    {
        [Fact]
        public void PpbProtectionFromARangeString()
        {
            PpbProtection();
        }

        [Fact]
        public void EraseCoversExactlyTheArrayInEveryLayout()
        {
            // Uniform 256 KB sectors, then 512-byte pages with the 4 KB sectors at the top, each on a
            // new chip since these bits are one-time.
            foreach (var registers in new[] { new object[] { "StatusReg2", (byte)0x80 }, new object[] { "StatusReg2", (byte)0x40, "ConfigReg1", (byte)0x04 } })
            {
                var bench = new Bench<TAlgorithm>(AlgoApi.ChipFamily.FlS);
                Assert.True(bench.Run(HostStep.Program, regions: new[] { 0 }, settings: a => Set(a, registers)).Passed);
                JobResult erase = bench.Run(HostStep.Program, regions: new int[0], bce: 1, settings: a => Set(a, registers));
                // On failure, the assertion message is the last step text.
                Assert.True(erase.Passed, erase.Steps.LastOrDefault());
            }
        }

        [Fact]
        public void StatusRegister2IsSetVerifiedReadAndSelectsTheSectorLayout()
        {
            // PPB index 63 is accepted with StatusReg2 0x80 and verifies afterwards.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "StatusReg2", (byte)0x80, "Enabled", true, "PersistentProtectionBits", "63")).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "StatusReg2", (byte)0x80, "Enabled", true, "PersistentProtectionBits", "63")).Passed);
            ReadLog();
            Assert.Equal((byte)0x80, Get(_bench.Last, "StatusReg2"));

            // Index 64 exceeds the highest PPB region index, 63, under this layout, so validation
            // fails.
            JobResult uniform = _bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "StatusReg2", (byte)0x80, "Enabled", true, "PersistentProtectionBits", "64"));
            Assert.False(uniform.Passed);
            Assert.Contains(uniform.ValidationErrors, e => e.Message.Contains("highest PPB region index 63"));
        }
    }
}
