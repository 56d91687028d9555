/*
 * Runs xUnit tests of the S25FS512S flash algorithm, and of the S25FSxxS algorithm built on the
 * same classes, against a simulated bench. Each test runs Program, Verify or Read jobs with chosen
 * settings. It then checks the job's pass flag, its step log, its validation errors and the chip
 * registers read back. FssTests is generic, so each concrete subclass reruns every fact with its
 * own algorithm type. Jobs on the shared _bench act on one chip, so order matters: a register or
 * lock written by one job is what the next job verifies, or what makes it refuse.
 */
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using DataIO.Viper.Host;
using MelmeTro.AlgoS25FS512S;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// Runs every inherited FssTests fact with the S25FS512S algorithm itself.
    /// </summary>
    public class S25FS512STests : FssTests<AlgoS25FS512S.AlgoS25FS512S>
    {
    }

    /// <summary>
    /// The S25FSxxS runs the S25FS512S classes with its own Init: its program / verify / read round trip.
    /// </summary>
    public class S25FSxxSTests
    {
        [Fact]
        public void FlashIsProgrammedVerifiedAndRead()
        {
            // The bench is local, not the shared _bench, because this class does not derive from
            // FssTests.
            var bench = new Bench<AlgoS25FSxxS.AlgoS25FSxxS>(ChipFamily.FsS);
            // The image is 0x30000 (196,608) bytes, placed in region 0.
            var flash = new Dictionary<int, byte[]> { [0] = Bench<AlgoS25FSxxS.AlgoS25FSxxS>.Pattern(0x30000, 4) };
            Assert.True(bench.Run(HostStep.Program, flash).Passed);
            Assert.True(bench.Run(HostStep.Verify, flash).Passed);
            // The read returns the whole region, which can be longer than the image, so only its
            // first flash[0].Length bytes are compared.
            Assert.Equal(flash[0], bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0].Take(flash[0].Length));
        }
    }

    /// <summary>
    /// The jobs of the S25FS512S.
    /// </summary>
    public abstract class FssTests<TAlgorithm> : FlashJobTests<TAlgorithm> where TAlgorithm : AlgoS25FS512S.AlgoS25FS512S, new()
    {
        /// <summary>
        /// Every bench the base class builds for these tests uses the FsS chip family.
        /// </summary>
        protected FssTests() : base(ChipFamily.FsS)
        {
        }

        /// <summary>
        /// A top hybrid layout, so the erase clears its 4 KB sectors at the top of the array.
        /// </summary>
        protected override void EraseSettings(TAlgorithm algorithm) => Set(algorithm, "NonVolatileConfReg1", (byte)0x04);

        /// <summary>
        /// A register of the chip's address space, read in SPI.
        /// </summary>
        private byte Register(long address) => _bench.Hardware.Chip.Read(0x65, address, 1)[0];

        /// <summary>
        /// A verify job with no regions still performs the ID check and device setup, so it can be
        /// run with an empty region list.
        /// </summary>
        [Fact]
        public void IdCheckDeviceSetupAndUniqueId()
        {
            JobResult result = _bench.Run(HostStep.Verify, regions: new int[0]);
            Assert.True(result.Passed);
            // After the job, the top bit (0x80) of the register at 0x800003 must read set.
            Assert.Equal(0x80, Register(0x800003) & 0x80);
            // DeviceInfo must carry the chip's unique ID as upper-case hex byte pairs joined by
            // spaces, for example "0A 1B 2C".
            Assert.Contains(string.Join(" ", _bench.Hardware.Chip.UniqueId().Select(b => b.ToString("X2"))), result.DeviceInfo);

            // A second bench built with a different three-byte ID array; programming on it must
            // fail with exactly one FAILED step, and that step names the Device ID.
            var other = new Bench<TAlgorithm>(ChipFamily.FsS, new byte[] { 0x01, 0x02, 0x19 });
            JobResult wrong = other.Run(HostStep.Program, Flash(_image));
            Assert.False(wrong.Passed);
            Assert.Contains("Device ID", wrong.Steps.Single(s => s.Contains("FAILED")));
        }

        [Fact]
        public void FlashIsProgrammedInQpiVerifiedAndRead()
        {
            JobResult result = _bench.Run(HostStep.Program, Flash(_image));
            Assert.True(result.Passed);
            // The step just before Program must enable QPI, and the second step after it must
            // disable QPI again. This pins the program step inside the QPI window.
            int program = result.Steps.FindIndex(s => s.StartsWith("Program"));
            Assert.Contains("Enable QPI Mode", result.Steps[program - 1]);
            Assert.Contains("Disable QPI Mode", result.Steps[program + 2]);
            // Bit 6 (0x40) of the register at 0x800003 reads clear afterwards, so the chip is left
            // out of QPI.
            Assert.Equal(0, Register(0x800003) & 0x40);

            FlashVerifiesAndReadsBack();
        }

        [Fact]
        public void SsrLockBitsAreProgrammedVerifiedAndRead()
        {
            // Lock must be passed to the verify jobs as well as the program job, because verify
            // compares the chip's lock byte with this expected value.
            void Lock(TAlgorithm a, long value)
            {
                a.SecureSiliconRegion.SsrLockBitProgrammingEnabled = true;
                a.SecureSiliconRegion.OtpLockBits0X10.Value = value;
            }
            // Region 1 stays blank and is locked, so programming it later is refused.
            byte[] blankRegion1 = (byte[])_ssr.Clone();
            // Bytes 32 to 63 of the region image become 0xFF, the blank part that the lock then
            // protects.
            System.Array.Fill(blankRegion1, (byte)0xFF, 32, 32);
            Assert.True(_bench.Run(HostStep.Program, new Dictionary<int, byte[]> { [1] = blankRegion1 }, settings: a => Lock(a, 0xFD)).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Lock(a, 0xFD)).Passed);
            // 0xFD clears only bit 1, while 0xF9 also clears bit 2, so the expected byte no longer
            // matches the programmed one and verify fails.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Lock(a, 0xF9)).Passed);
            Assert.Contains("Lock byte value at address 0x10 - 0x:FD", ReadLog());
            // The lock byte also appears at offset 0x10 of region 1's read data.
            Assert.Equal(0xFD, _bench.Run(HostStep.Read, regions: new[] { 1 }).RegionData[1][0x10]);
            // Programming the full SSR image now fails because region 1 is locked.
            Assert.False(_bench.Run(HostStep.Program, Ssr()).Passed);
        }

        [Fact]
        public void PasswordUnlockPpbClearAndRegistersClearedBeforeProgramming()
        {
            // Password mode is applied in every job here, since each job builds the algorithm from
            // its settings afresh.
            void PasswordMode(TAlgorithm a) => Set(a, "Password", Password, "ProtectionTypeSelection", ProtectionType.PasswordProtectionMode);
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); Set(a, "PersistentProtectionBits", "3", "StatusReg", (byte)0x0C); }).Passed);
            Assert.False(_bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); Set(a, "Password", new byte[8]); }).Passed);
            JobResult result = _bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); a.PostRegionOperations.ForEach(op => op.Enabled = false); });
            Assert.True(result.Passed);
            // Address 0 still reads 0x0C, written by the first job, while address 0x800000 reads
            // 0x00.
            Assert.Equal(0x0C, Register(0x000000));
            Assert.Equal(0x00, Register(0x800000));
            string log = ReadLog(PasswordMode);
            Assert.Contains("Persistent Protection Registers 0 - ", log);
            // No PPB sector reports Protected, so the PPBs were cleared after the password unlock.
            Assert.DoesNotContain("Protected", log);
        }

        [Fact]
        public void StatusAndConfigurationRegistersAreSetVerifiedAndRead()
        {
            void Registers(TAlgorithm a) => Set(a, "StatusReg", (byte)0x0C, "NonVolatileConfReg1", (byte)0x06, "NonVolatileConfReg2", (byte)0x48,
                "NonVolatileConfReg3", (byte)0x08, "NonVolatileConfReg4", (byte)0x30);
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: Registers).Passed);
            // The five registers sit at addresses 0, 2, 3, 4 and 5 and must hold the values in the
            // order they were set.
            Assert.Equal(new byte[] { 0x0C, 0x06, 0x48, 0x08, 0x30 }, new long[] { 0, 2, 3, 4, 5 }.Select(Register));

            // CR2NV selects QPI, so the chip now powers up in QPI and the ID check finds it there.
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Registers).Passed);
            // The chip holds 0x30 in CR4NV, so an expected 0x10 fails verify.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => { Registers(a); Set(a, "NonVolatileConfReg4", (byte)0x10); }).Passed);
            ReadLog();
            // ReadLog fills _bench.Last with the values read back, which Get then reads by
            // property name.
            Assert.Equal(new object[] { (byte)0x0C, (byte)0x06, (byte)0x48, (byte)0x08, (byte)0x30 },
                new[] { "StatusReg", "NonVolatileConfReg1", "NonVolatileConfReg2", "NonVolatileConfReg3", "NonVolatileConfReg4" }.Select(p => Get(_bench.Last, p)));

            // QPI (CR2NV bit 6) needs QUAD (CR1NV bit 1).
            JobResult qpi = _bench.Run(HostStep.Program, regions: new int[0], settings: a => { Registers(a); Set(a, "NonVolatileConfReg1", (byte)0x04); });
            Assert.False(qpi.Passed);
            Assert.Empty(qpi.Steps);
        }

        [Fact]
        public void PpbProtectionFromARangeString()
        {
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13,22-27")).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13,22-27")).Passed);
            // The chip has sectors 22 to 27 protected, so expecting only 22 to 26 fails verify on
            // sector 27.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13,22-26")).Passed);
            Assert.Contains("Persistent Protection Registers 22 - 27 == 0x00 - Protected", ReadLog());

            // "2x" is not a valid index, so the job gets validation error 200 naming the bad text,
            // and no step runs.
            JobResult bad = _bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13,2x"));
            Assert.False(bad.Passed);
            Assert.Contains(bad.ValidationErrors, e => e.Code == 200 && e.Message.Contains("x"));
            Assert.Empty(bad.Steps);
        }

        [Fact]
        public void PasswordAspAndDataLearningRegisters()
        {
            void Registers(TAlgorithm a) => Set(a, "Password", Password, "DataLearningRegister", (byte)0x5A,
                "ProtectionTypeSelection", ProtectionType.PersistentProtectionMode);
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: Registers).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Registers).Passed);
            // Verify fails when the data learning value (0x55 against 0x5A) or the protection mode
            // differs from what was programmed.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => { Registers(a); Set(a, "DataLearningRegister", (byte)0x55); }).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0],
                settings: a => { Registers(a); Set(a, "ProtectionTypeSelection", ProtectionType.PasswordProtectionMode); }).Passed);

            string log = ReadLog();
            // After ReadLog, PostValue returns the values read back, which must equal the
            // programmed password and data learning byte.
            Assert.Equal(Password, PostValue("Password"));
            Assert.Equal((byte)0x5A, PostValue("DataLearningRegister"));
            Assert.Contains("Read - Advanced Sector Protection Register (Protection Type Mode): 0xFD", log);
        }
    }
}
