/*
 * Runs each job of the two-die S70FL01GS algorithm, and of the S9950400 built on it, against a
 * simulated two-die FL-S chip, then checks the outcome. A job is a HostSequencer run: Program,
 * Verify or Read, with images keyed by region index. A settings callback sets algorithm properties
 * by name through reflection. Each test checks JobResult.Passed, the step strings, the validation
 * errors, DeviceInfo or the region data read back. Chip contents persist across runs of the same
 * bench, so each job sees what earlier jobs in that test left behind. xUnit builds a fresh class
 * instance, and so a fresh chip, for every test.
 */
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using DataIO.Viper.Host;
using MelmeTro.AlgoS70FL01GS;
using Xunit;

namespace MelmeTro.Tests
{
    /// <summary>
    /// Inherits every test of the base class and adds one that uses a wrong password.
    /// </summary>
    public class S70FL01GSTests : DualDieTests<AlgoS70FL01GS.AlgoS70FL01GS>
    {
        [Fact]
        public void WrongPasswordStopsTheUnlockBeforeThePpbClear()
        {
            LockWithPassword();
            // LockWithPassword has already stored Password in password mode, so this job presents
            // eight 0x99 bytes instead.
            JobResult wrong = _bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); Set(a, "Password", Enumerable.Repeat((byte)0x99, 8).ToArray()); });
            Assert.False(wrong.Passed);
            // The message must be in the last step, so the job logged nothing after the failed
            // unlock.
            Assert.Contains("Password unlock command failed", wrong.Steps.Last());
        }
    }

    /// <summary>
    /// Inherits every base test and adds a check that CR 0x08 with SR 0x1C programs on a blank
    /// device.
    /// </summary>
    public class S9950400Tests : DualDieTests<AlgoS9950400.AlgoS9950400>
    {
        [Fact]
        public void BpnvCanBeSetOnABlankDevice()
        {
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x1C, "ConfigReg", (byte)0x08)).Passed);
            // The second run applies the same settings to the chip state the first run left, and
            // must pass too.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x1C, "ConfigReg", (byte)0x08)).Passed);
        }
    }

    /// <summary>
    /// The jobs of the two-die S70FL01GS and of the S9950400 derived from it.
    /// </summary>
    public abstract class DualDieTests<TAlgorithm> where TAlgorithm : AlgoS70FL01GS.AlgoS70FL01GS, new()
    {
        /// <summary>
        /// 64 * 1024 * 1024 = 67,108,864 bytes. Offset DieSize in the region 0 image maps to
        /// address 0 of die 1, as the flash test shows.
        /// </summary>
        private const int DieSize = 64 * 1024 * 1024;
        protected readonly Bench<TAlgorithm> _bench;
        /// <summary>
        /// 1024 pseudo-random bytes from seed 7, so every instance gets identical data. The same
        /// array serves as the image of both SSR regions.
        /// </summary>
        private readonly byte[] _ssr = Bench<TAlgorithm>.Pattern(1024, 7);
        /// <summary>
        /// Eight bytes stored in password mode; ReadBack must return them.
        /// </summary>
        private static readonly byte[] Password = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };

        protected DualDieTests()
        {
            _bench = new Bench<TAlgorithm>(ChipFamily.FlS, dies: 2);
        }

        /// <summary>
        /// Arguments alternate between a property name and its value. For example, Set(a,
        /// "StatusReg", 0x1C, "ConfigReg", 0x08) makes two Bench.Set calls. An odd count makes
        /// pairs[i + 1] run past the end and throw.
        /// </summary>
        protected static void Set(TAlgorithm algorithm, params object[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // Bench.Set writes the value to every region and operation that has the named
                // property, so "Enabled" switches on all of them at once. A name that none has is
                // silently ignored.
                Bench<TAlgorithm>.Set(algorithm, (string)pairs[i], pairs[i + 1]);
            }
        }

        /// <summary>
        /// Ssr(1, 2) gives {1: _ssr, 2: _ssr}, so both entries share one array. A repeated index
        /// throws from ToDictionary.
        /// </summary>
        private Dictionary<int, byte[]> Ssr(params int[] regions) => regions.ToDictionary(r => r, r => _ssr);

        protected static void PasswordMode(TAlgorithm algorithm)
        {
            Set(algorithm, "Password", Password, "ProtectionTypeSelection", ProtectionType.PasswordProtectionMode);
        }

        /// <summary>
        /// Programs no regions, only the password-mode settings. The assert makes sure the later
        /// jobs start from a chip locked with Password.
        /// </summary>
        protected void LockWithPassword()
        {
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: PasswordMode).Passed);
        }

        [Fact]
        public void IdCheckOfBothDiesAndAnotherChipFails()
        {
            // An empty region array runs only the pre- and post-region operations. This is enough
            // to reach the ID check of both dies.
            JobResult result = _bench.Run(HostStep.Program, regions: new int[0]);
            Assert.True(result.Passed);
            Assert.Contains(result.Steps, s => s.Contains("Die 1: ID Check: ok"));

            // A chip reporting ID 01 20 18 must fail after exactly one step, so nothing runs past
            // the ID check.
            var other = new Bench<TAlgorithm>(ChipFamily.FlS, new byte[] { 0x01, 0x20, 0x18 }, 2);
            JobResult wrong = other.Run(HostStep.Program, regions: new int[0]);
            Assert.False(wrong.Passed);
            Assert.Single(wrong.Steps);
            Assert.Contains("Device ID Error", wrong.Steps[0]);
        }

        [Fact]
        public void UniqueIdOfEachDieIsReported()
        {
            string info = _bench.Run(HostStep.Verify, regions: new[] { 1 }).DeviceInfo;
            foreach (int die in new[] { 0, 1 })
            {
                // Formats each die's unique ID as upper-case hex pairs joined by spaces; for
                // example, {0x0A, 0xB1} becomes "0A B1".
                Assert.Contains(string.Join(" ", _bench.Hardware.Chip.UniqueId(die).Select(b => b.ToString("X2"))), info);
            }
        }

        [Fact]
        public void FlashOfBothDiesIsProgrammedVerifiedAndRead()
        {
            // DieSize + 0x1000 bytes of 0xFF cover all of die 0 and the first 4 KiB of die 1.
            // Pattern 1 lands at offset 0 and pattern 2 at offset DieSize.
            byte[] image = Enumerable.Repeat((byte)0xFF, DieSize + 0x1000).ToArray();
            Bench<TAlgorithm>.Pattern(0x1000, 1).CopyTo(image, 0);
            Bench<TAlgorithm>.Pattern(0x1000, 2).CopyTo(image, DieSize);
            var flash = new Dictionary<int, byte[]> { [0] = image };
            Assert.True(_bench.Run(HostStep.Program, flash).Passed);
            _bench.Hardware.Chip.SelectDie(1);
            // Reads 16 bytes at address 0 of die 1 directly from the chip. They must equal the
            // start of pattern 2, which proves the split between dies.
            Assert.Equal(image.Skip(DieSize).Take(16), _bench.Hardware.Chip.Read(0x13, 0, 16));

            Assert.True(_bench.Run(HostStep.Verify, flash).Passed);
            // Flips bit 4 of the expected byte 0x800 into die 1. Verify must then fail on the
            // second die.
            image[DieSize + 0x800] ^= 0x10;
            Assert.False(_bench.Run(HostStep.Verify, flash).Passed);

            byte[] read = _bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0];
            // Undoes the flip, so the expected image again matches what was programmed. Read data
            // is compared only up to image.Length.
            image[DieSize + 0x800] ^= 0x10;
            Assert.Equal(image, read.Take(image.Length));
        }

        [Fact]
        public void EraseOfBothDiesAndBlankChecks()
        {
            // The image is zeros, so after the first Program the flash is no longer blank. The
            // identical second job at bce 2 must fail its blank check.
            byte[] image = Enumerable.Repeat((byte)0x00, DieSize + 16).ToArray();
            var flash = new Dictionary<int, byte[]> { [0] = image };
            Assert.True(_bench.Run(HostStep.Program, flash, bce: 2).Passed);
            JobResult notBlank = _bench.Run(HostStep.Program, flash, bce: 2);
            Assert.False(notBlank.Passed);
            Assert.StartsWith("BlankCheck            Flash: FAILED", notBlank.Steps.Last());

            // A job with bce 1 and no regions leaves the flash reading all 0xFF.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], bce: 1).Passed);
            Assert.True(Bench<TAlgorithm>.Blank(_bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0]));

            Assert.True(_bench.Run(HostStep.Program, flash, bce: 3).Passed);
            JobResult four = _bench.Run(HostStep.Program, flash, bce: 4);
            Assert.True(four.Passed);
            // Step names are the first word of each step, with "Run" steps dropped. Because bce 3
            // left zeros, BlankCheckBeforeErase finds the flash not blank; Erase then runs and a
            // blank check passes before Program and Verify.
            Assert.Equal(new[] { "BlankCheck", "BlankCheck", "BlankCheckBeforeErase", "Erase", "BlankCheck", "Program", "Verify" },
                four.Steps.Select(s => s.Split(' ')[0]).Where(k => k != "Run"));
            Assert.Contains("Flash: not blank", four.Steps.Single(s => s.StartsWith("BlankCheckBeforeErase")));
        }

        [Fact]
        public void SecureSiliconRegionsOfBothDies()
        {
            Assert.True(_bench.Run(HostStep.Program, Ssr(1, 2), bce: 2).Passed);
            Assert.True(_bench.Run(HostStep.Verify, Ssr(1, 2)).Passed);
            byte[] other = (byte[])_ssr.Clone();
            // 5 * 32 + 3 = 163 = 0xA3. That offset lies in the 32-byte block starting at 0xA0,
            // which is the address the mismatch message names.
            other[5 * 32 + 3] ^= 0x01;
            JobResult mismatch = _bench.Run(HostStep.Verify, new Dictionary<int, byte[]> { [2] = other });
            Assert.False(mismatch.Passed);
            Assert.Contains("Address: A0", mismatch.Steps.Last());

            JobResult read = _bench.Run(HostStep.Read, regions: new[] { 1, 2 });
            Assert.Equal(_ssr.Skip(32), read.RegionData[1].Skip(32));
            Assert.Equal(_ssr.Skip(32), read.RegionData[2].Skip(32));
            // Region 2 belongs to die 1: its first 16 bytes read back as die 1's unique ID.
            Assert.Equal(_bench.Hardware.Chip.UniqueId(1), read.RegionData[2].Take(16));

            JobResult notBlank = _bench.Run(HostStep.Program, regions: new int[0], bce: 2);
            Assert.False(notBlank.Passed);
            // Region 1 was programmed above, so a blank check with bce 2 fails on the die 0 SSR.
            Assert.Contains("Secure Silicon Region Die 0: FAILED", notBlank.Steps.Last());
        }

        [Fact]
        public void SsrLockBitsAreProgrammedVerifiedAndRead()
        {
            // Lock byte 0x10 is changed only on the die 1 region. "SsrLockBitProgrammingEnabled"
            // goes to every owner that has it.
            void LockRegion1(TAlgorithm a)
            {
                Set(a, "SsrLockBitProgrammingEnabled", true);
                a.SecureSiliconRegionDie1.OtpLockBits0X10.Value = 0xFD;
            }
            Assert.True(_bench.Run(HostStep.Program, Ssr(2), settings: LockRegion1).Passed);
            Assert.True(_bench.Run(HostStep.Verify, Ssr(2), settings: LockRegion1).Passed);
            // Lock bit programming is on but the byte keeps its default, so it differs from the
            // 0xFD now on the chip.
            JobResult differs = _bench.Run(HostStep.Verify, Ssr(2), settings: a => Set(a, "SsrLockBitProgrammingEnabled", true));
            Assert.False(differs.Passed);
            Assert.Contains("Lock Byte at Address 0x10", differs.Steps.Last());

            JobResult read = _bench.Run(HostStep.Read, regions: new[] { 1, 2 });
            Assert.Equal(0xFD, read.RegionData[2][0x10]);
            // Die 0's lock byte still reads as the default held in the settings, because only die
            // 1 was locked.
            Assert.Equal(_bench.Last.SecureSiliconRegionDie0.OtpLockBits0X10.Value, read.RegionData[1][0x10]);
            // Different data must not program into region 2 once that region is locked.
            Assert.False(_bench.Run(HostStep.Program, new Dictionary<int, byte[]> { [2] = Bench<TAlgorithm>.Pattern(1024, 9) }).Passed);
        }

        [Fact]
        public void UnlockAndClearRegistersBeforeProgramming()
        {
            LockWithPassword();
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); Set(a, "Enabled", true, "PersistentProtectionBits", "3", "StatusReg", (byte)0x1C); }).Passed);
            JobResult result = _bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); a.PostRegionOperations.ForEach(op => op.Enabled = false); });
            Assert.True(result.Passed);
            Assert.Contains(result.Steps, s => s.Contains("Die 1: Device Setup: ok"));

            ReadBack();
            // SR reads back 0x00 and CR 0x02, the state left by the clear. The values come from
            // the die 1 settings that ReadBack filled in.
            Assert.Equal((byte)0x00, PostValue("StatusReg"));
            Assert.Equal((byte)0x02, PostValue("ConfigReg"));
        }

        [Fact]
        public void StatusAndConfigurationRegistersAreSetVerifiedAndRead()
        {
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x1C, "ConfigReg", (byte)0x02)).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x1C, "ConfigReg", (byte)0x02)).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x0C, "ConfigReg", (byte)0x02)).Passed);
            ReadBack();
            Assert.Equal((byte)0x1C, PostValue("StatusReg"));

            // BPNV (CR1 bit 3) needs all three BP bits.
            JobResult bpnv = _bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x0C, "ConfigReg", (byte)0x08));
            Assert.False(bpnv.Passed);
            // The combination is rejected before any step runs, so the job has no steps.
            Assert.Empty(bpnv.Steps);
        }

        [Fact]
        public void PpbProtectionFromARangeString()
        {
            // "13,22-27" selects index 13 and indices 22 through 27.
            void Protect(TAlgorithm a) => Set(a, "Enabled", true, "PersistentProtectionBits", "13,22-27");
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: Protect).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Protect).Passed);
            // The range 22-26 leaves out index 27, which the chip has protected, so the failure
            // names index 27.
            JobResult other = _bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "Enabled", true, "PersistentProtectionBits", "13,22-26"));
            Assert.False(other.Passed);
            Assert.Contains("PPB Region Index 27", other.Steps.Last());

            JobResult bad = _bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13;22"));
            Assert.False(bad.Passed);
            // A ';' fails validation with code 200, and the job never starts.
            Assert.Contains(bad.ValidationErrors, e => e.Code == 200 && e.Message.Contains("Invalid Character \";\""));
            Assert.Empty(bad.Steps);
        }

        [Fact]
        public void PasswordAspDataLearningAndAutoBootRegisters()
        {
            // The value differs per class. "AlgoS70FL01GS" has 13 characters, giving 0x4D;
            // "AlgoS9950400" has 12, giving 0x4C.
            byte learning = (byte)(0x40 + typeof(TAlgorithm).Name.Length);
            void Registers(TAlgorithm a) => Set(a, "Password", Password, "ProtectionTypeSelection", ProtectionType.PersistentProtectionMode,
                "DataLearningRegister", learning, "AutoBootReg", new byte[] { 1, 2, 3, learning }, "Enabled", true);
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: Registers).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Registers).Passed);
            JobResult wrongLearning = _bench.Run(HostStep.Verify, regions: new int[0], settings: a => { Registers(a); Set(a, "DataLearningRegister", (byte)0x55); });
            Assert.False(wrongLearning.Passed);
            Assert.Contains("Data Learning", wrongLearning.Steps.Last());
            // An all-zero AutoBoot value differs from 01 02 03 and the learning byte that were
            // stored, so verify fails.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => { Registers(a); Set(a, "AutoBootReg", new byte[4]); }).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0],
                settings: a => { Registers(a); Set(a, "ProtectionTypeSelection", ProtectionType.PasswordProtectionMode); }).Passed);

            var log = new System.IO.StringWriter();
            // Captures Trace output only while ReadBack runs. The listener is then removed so
            // later jobs do not write into this log.
            var listener = new System.Diagnostics.TextWriterTraceListener(log);
            System.Diagnostics.Trace.Listeners.Add(listener);
            ReadBack();
            System.Diagnostics.Trace.Listeners.Remove(listener);
            Assert.Equal(Password, PostValue("Password"));
            Assert.Contains($"Die 1: Read - Data Learning Register: {learning:X2}", log.ToString());
            Assert.Contains($"Die 1: Read - AutoBoot Register - Bit:[31-0]: 01-02-03-{learning:X2}", log.ToString());
            // The ASP register read from the chip is logged as "FF FD" after persistent mode was
            // programmed.
            Assert.Contains("Die 1: Read - Advanced Sector Protection Register from device: FF FD", log.ToString());
        }

        [Fact]
        public void VerifyOnlyWithEraseSelectedWarnsAndStillRuns()
        {
            // A verify-only job with bce 1 gets a code-200 warning, yet still passes and runs an
            // Erase step.
            JobResult result = _bench.Run(HostStep.Verify, regions: new[] { 1 }, bce: 1);
            Assert.Contains(result.ValidationErrors, e => e.Code == 200 && e.Message.StartsWith("Warning"));
            Assert.True(result.Passed);
            Assert.Contains(result.Steps, s => s.StartsWith("Erase"));
        }

        /// <summary>
        /// A Read of region 1 leaves the values read from the chip in _bench.Last, where PostValue
        /// and the tests look them up.
        /// </summary>
        private void ReadBack()
        {
            Assert.True(_bench.Run(HostStep.Read, regions: new[] { 1 }).Passed);
        }

        /// <summary>
        /// The value of a setting of the die 1 post-region operation that has it, after the last job.
        /// </summary>
        private object PostValue(string property)
        {
            // Takes the last post-region operation that has the property, which is the die 1 one.
            // If none has it, Last throws.
            object owner = _bench.Last.PostRegionOperations.Last(op => op.GetType().GetProperty(property) != null);
            return owner.GetType().GetProperty(property).GetValue(owner);
        }
    }
}
