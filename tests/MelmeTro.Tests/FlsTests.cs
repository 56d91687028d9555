/*
 * Runs the jobs of the S25FL512S algorithm, and of the S25FLxxS built on it, against a simulated
 * FL-S chip. FlsTests passes ChipFamily.FlS to its base, then adds shared facts: unique ID, flash,
 * the password-unlock path, and status and configuration registers. It also holds protected
 * helpers, SsrLockBits, PpbProtection and VerifyOnlyWithEraseSelectedWarns, which the derived
 * classes run from their own facts. S25FL512STests uses two of these helpers and adds data
 * learning, wrong-ID and ASP/AutoBoot tests. S25FLxxSTests uses the third and adds its own SSR
 * lock and bank-register tests.
 */
using System.Linq;
using AlgoApi;
using DataIO.Viper.Host;
using MelmeTro.AlgoS25FL512S;
using Xunit;

namespace MelmeTro.Tests
{
    public class S25FL512STests : FlsTests<AlgoS25FL512S.AlgoS25FL512S>
    {
        [Fact]
        public void SsrLockBitsAreProgrammedVerifiedReadAndCheckedBeforeProgramming()
        {
            // With preCheck true, a later Program with no regions must be refused once the lock
            // bits are set.
            SsrLockBits(true);
        }

        [Fact]
        public void DataLearningRegisterIsProgrammedVerifiedAndRead()
        {
            // Stores learning byte 0x4D. Verify with 0x55 must fail and name the Data Learning
            // register.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "DataLearningRegister", (byte)0x4D)).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "DataLearningRegister", (byte)0x4D)).Passed);
            JobResult wrong = _bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "DataLearningRegister", (byte)0x55));
            Assert.False(wrong.Passed);
            Assert.Contains("Data Learning", wrong.Steps.Last());
            ReadLog();
            Assert.Equal((byte)0x4D, PostValue("DataLearningRegister"));
        }

        [Fact]
        public void WrongDeviceIdFailsTheJob()
        {
            // A chip with ID 01 60 17 must report exactly one FAILED step, and that step names the
            // Device ID.
            var other = new Bench<AlgoS25FL512S.AlgoS25FL512S>(ChipFamily.FlS, new byte[] { 0x01, 0x60, 0x17 });
            JobResult wrong = other.Run(HostStep.Program, Flash(_image));
            Assert.False(wrong.Passed);
            Assert.Contains("Device ID", wrong.Steps.Single(s => s.Contains("FAILED")));
        }

        [Fact]
        public void PpbProtectionFromARangeString()
        {
            PpbProtection();
        }

        [Fact]
        public void PasswordAspAndAutoBootRegisters()
        {
            // Persistent protection mode with Password and AutoBoot bytes 01 02 03 04.
            void Registers(AlgoS25FL512S.AlgoS25FL512S a) => Set(a, "Password", Password, "AutoBootReg", new byte[] { 1, 2, 3, 4 },
                "ProtectionTypeSelection", AlgoS25FL512SAspRegister.ProtectionType.PersistentProtectionMode);
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: Registers).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Registers).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => { Registers(a); Set(a, "AutoBootReg", new byte[4]); }).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0],
                settings: a => { Registers(a); Set(a, "ProtectionTypeSelection", AlgoS25FL512SAspRegister.ProtectionType.PasswordProtectionMode); }).Passed);

            string log = ReadLog();
            Assert.Equal(Password, PostValue("Password"));
            Assert.Contains("Read - AutoBoot Register - Bit:[31-0]: 01-02-03-04", log);
            // In persistent mode the ASP register is logged as 0xFD.
            Assert.Contains("Read - Advanced Sector Protection Register (Protection Type Mode): 0xFD", log);
        }
    }

    public class S25FLxxSTests : FlsTests<AlgoS25FLxxS.AlgoS25FLxxS>
    {
        [Fact]
        public void VerifyOnlyJobWithEraseSelectedWarns()
        {
            VerifyOnlyWithEraseSelectedWarns();
        }

        [Fact]
        public void SsrLockBitsAreProgrammedVerifiedAndRead()
        {
            // The casts throw InvalidCastException unless SecureSiliconRegionV04 holds an
            // AlgoS25FLxxSSsrV04.
            void Lock(AlgoS25FLxxS.AlgoS25FLxxS a)
            {
                ((AlgoS25FLxxS.AlgoS25FLxxSSsrV04)a.SecureSiliconRegionV04).SsrLockBitProgrammingEnabled = true;
                ((AlgoS25FLxxS.AlgoS25FLxxSSsrV04)a.SecureSiliconRegionV04).OtpLockBits0X10.Value = 0xFD;
            }
            Assert.True(_bench.Run(HostStep.Program, Ssr(), settings: Lock).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Lock).Passed);
            // Lock programming is on but byte 0x10 keeps its default, which differs from the
            // stored 0xFD.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0],
                settings: a => ((AlgoS25FLxxS.AlgoS25FLxxSSsrV04)a.SecureSiliconRegionV04).SsrLockBitProgrammingEnabled = true).Passed);
            Assert.Equal(0xFD, _bench.Run(HostStep.Read, regions: new[] { 1 }).RegionData[1][0x10]);
            // Once the SSR is locked, programming it again fails.
            Assert.False(_bench.Run(HostStep.Program, Ssr()).Passed);
        }

        [Fact]
        public void BankAddressRegisterIsWrittenBeforeTheRegions()
        {
            JobResult result = _bench.Run(HostStep.Program, Ssr());
            Assert.True(result.Passed);
            // The Run step that clears the device register must come before the first Program
            // step.
            Assert.True(result.Steps.FindIndex(s => s.StartsWith("Run") && s.Contains("Clear Device Register")) < result.Steps.FindIndex(s => s.StartsWith("Program")));
            // The byte read back from the chip must be 0x80 after the job.
            Assert.Equal(new byte[] { 0x80 }, _bench.Hardware.Chip.Read(0x16, 0, 1));
        }
    }

    /// <summary>
    /// The jobs of the S25FL512S and of the algorithms built on its operations.
    /// </summary>
    public abstract class FlsTests<TAlgorithm> : FlashJobTests<TAlgorithm> where TAlgorithm : AlgoS25FL512S.AlgoS25FL512S, new()
    {
        protected FlsTests() : base(ChipFamily.FlS)
        {
        }

        /// <summary>
        /// The SSR lock bits of the base operation; preCheck: the algorithm refuses lock bits the chip
        /// already has against the user's before programming.
        /// </summary>
        protected void SsrLockBits(bool preCheck)
        {
            // "Enabled" goes to every region and operation that has the property, not only the
            // SSR. 0xFD is the lock byte at offset 0x10.
            void Lock(TAlgorithm a) => Set(a, "Enabled", true, "RegionLockBits0X10", (byte)0xFD);
            Assert.True(_bench.Run(HostStep.Program, Ssr(), settings: Lock).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Lock).Passed);
            // Enabling without the 0xFD lock byte differs from the chip, so verify fails.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "Enabled", true)).Passed);
            // The log shows the four lock bytes at 0x10–0x13, with only the first changed.
            Assert.Contains("Secure Silicon Region Locking Bits (0x10-0x13): FD FF FF FF", ReadLog());

            JobResult refused = _bench.Run(HostStep.Program, regions: new int[0]);
            // A default Program with no regions passes exactly when preCheck is false.
            Assert.Equal(!preCheck, refused.Passed);
            // When the job is refused, the last step must carry the OTP-bit message.
            Assert.True(refused.Passed || refused.Steps.Last().Contains("Unable to write already programmed OTP Bit"));
            // Programming the SSR again with the lock fails in both cases.
            Assert.False(_bench.Run(HostStep.Program, Ssr(), settings: Lock).Passed);
        }

        /// <summary>
        /// Uses the S25FL512S ASP protection type rather than the ProtectionType used by the
        /// dual-die tests.
        /// </summary>
        private static void PasswordMode(TAlgorithm a) => Set(a, "Password", Password, "ProtectionTypeSelection", AlgoS25FL512SAspRegister.ProtectionType.PasswordProtectionMode);

        [Fact]
        public void UniqueIdIsInTheDeviceInfo()
        {
            JobResult result = _bench.Run(HostStep.Verify, regions: new int[0]);
            Assert.True(result.Passed);
            // UniqueId() with no die argument is compared as space-separated upper-case hex pairs.
            Assert.Contains(string.Join(" ", _bench.Hardware.Chip.UniqueId().Select(b => b.ToString("X2"))), result.DeviceInfo);
        }

        [Fact]
        public void FlashIsProgrammedVerifiedAndRead()
        {
            Assert.True(_bench.Run(HostStep.Program, Flash(_image)).Passed);
            FlashVerifiesAndReadsBack();
        }

        [Fact]
        public void PasswordUnlockPpbClearAndRegistersClearedBeforeProgramming()
        {
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); Set(a, "Enabled", true, "PersistentProtectionBits", "3", "StatusReg", (byte)0x1C); }).Passed);
            Assert.False(_bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); Set(a, "Password", new byte[8]); }).Passed);
            JobResult result = _bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); a.PostRegionOperations.ForEach(op => op.Enabled = false); });
            Assert.True(result.Passed);
            Assert.Contains("Run                   Device Setup: ok", result.Steps);

            ReadLog();
            Assert.Equal((byte)0x00, Get(_bench.Last, "StatusReg"));
            // Only bit 1 (0x02) of ConfigReg1 is checked. Its other bits are not asserted.
            Assert.Equal(0x02, (byte)Get(_bench.Last, "ConfigReg1") & 0x02);
        }

        [Fact]
        public void StatusAndConfigurationRegistersAreSetVerifiedAndRead()
        {
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x1C, "ConfigReg1", (byte)0x02)).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x1C, "ConfigReg1", (byte)0x02)).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x0C, "ConfigReg1", (byte)0x02)).Passed);
            ReadLog();
            Assert.Equal((byte)0x1C, Get(_bench.Last, "StatusReg"));
            Assert.Equal((byte)0x02, Get(_bench.Last, "ConfigReg1"));

            // BPNV (CR1 bit 3) needs all three BP bits.
            JobResult bpnv = _bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "StatusReg", (byte)0x0C, "ConfigReg1", (byte)0x08));
            Assert.False(bpnv.Passed);
            // The invalid combination is rejected before any step is logged.
            Assert.Empty(bpnv.Steps);
        }

        /// <summary>
        /// PPB protection from a range string: set, verified, and refused for a bad character.
        /// </summary>
        protected void PpbProtection()
        {
            void Protect(TAlgorithm a) => Set(a, "Enabled", true, "PersistentProtectionBits", "13,22-27");
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: Protect).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Protect).Passed);
            // Leaving out index 27 of the stored range "13,22-27" makes verify fail.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "Enabled", true, "PersistentProtectionBits", "13,22-26")).Passed);

            // "2x" is not a number, so validation fails with code 200 naming the 'x', and no step
            // runs.
            JobResult bad = _bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13,2x"));
            Assert.False(bad.Passed);
            Assert.Contains(bad.ValidationErrors, e => e.Code == 200 && e.Message.Contains("x"));
            Assert.Empty(bad.Steps);
        }

        /// <summary>
        /// A verify-only job with an erase selected gets the warning and still runs.
        /// </summary>
        protected void VerifyOnlyWithEraseSelectedWarns()
        {
            // bce 3 on a verify-only job with no regions raises the code-200 warning, and the job
            // still passes.
            JobResult result = _bench.Run(HostStep.Verify, regions: new int[0], bce: 3);
            Assert.Contains(result.ValidationErrors, e => e.Code == 200 && e.Message.StartsWith("Warning"));
            Assert.True(result.Passed);
        }
    }
}
