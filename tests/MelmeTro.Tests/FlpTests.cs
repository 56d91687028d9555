/*
 * Runs each job of the S25FL128P algorithm, and of the S25FLxxP built on it, against a simulated
 * single-die FL-P chip. The shared base tests cover the ID check, flash program, verify and read,
 * erase and blank-check modes, and the warning for a verify-only job with an erase selected.
 * S25FL128PTests also checks the status register handling around programming. S25FLxxPTests adds
 * the OTP region (index 1), its lock bytes, and the status and configuration registers. Each test
 * instance builds its own chip.
 */
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using DataIO.Viper.Host;
using Xunit;

namespace MelmeTro.Tests
{
    public class S25FL128PTests : FlpTests<AlgoS25FL128P.AlgoS25FL128P>
    {
        [Fact]
        public void StatusRegisterIsClearedBeforeProgrammingAndWrittenAfter()
        {
            Chip.Write(0x06, 0, new byte[0]);
            // Writes to the chip directly, outside any job, so the job starts with a non-zero
            // status register it must clear.
            Chip.Write(0x01, 0, new byte[] { 0x1C });
            JobResult result = _bench.Run(HostStep.Program, Flash());
            Assert.True(result.Passed);
            // The clear step must come before the first Program step.
            Assert.True(result.Steps.FindIndex(s => s.Contains("Clear Status Register: ok")) < result.Steps.FindIndex(s => s.StartsWith("Program")));
            Assert.Contains("Run                   Status Register: ok", result.Steps);
            // After the job, the status byte read straight from the chip is 0x00.
            Assert.Equal(0x00, Chip.Read(0x05, 0, 1)[0]);
            Assert.True(_bench.Run(HostStep.Verify, Flash()).Passed);
        }
    }

    public class S25FLxxPTests : FlpTests<AlgoS25FLxxP.AlgoS25FLxxP>
    {
        /// <summary>
        /// 512 pseudo-random bytes from seed 6, used as the OTP region image.
        /// </summary>
        private readonly byte[] _otp = Bench<AlgoS25FLxxP.AlgoS25FLxxP>.Pattern(512, 6);

        private Dictionary<int, byte[]> Otp(byte[] image) => new Dictionary<int, byte[]> { [1] = image };

        [Fact]
        public void OtpRegionIsProgrammedVerifiedReadAndBlankChecked()
        {
            Assert.True(_bench.Run(HostStep.Program, Otp(_otp), bce: 2).Passed);
            Assert.True(_bench.Run(HostStep.Verify, Otp(_otp)).Passed);
            byte[] other = (byte[])_otp.Clone();
            // A single flipped bit at offset 0x150 must make verify fail.
            other[0x150] ^= 0x01;
            Assert.False(_bench.Run(HostStep.Verify, Otp(other)).Passed);

            byte[] read = _bench.Run(HostStep.Read, regions: new[] { 1 }).RegionData[1];
            // Only offsets 0x14 through 0x113 are compared (0x100 bytes).
            Assert.Equal(_otp.Skip(0x14).Take(0x100), read.Skip(0x14).Take(0x100));
            JobResult notBlank = _bench.Run(HostStep.Program, Otp(_otp), bce: 2);
            Assert.False(notBlank.Passed);
            // The OTP region now holds data, so a second Program with bce 2 fails its blank check.
            Assert.StartsWith("BlankCheck            Otp Region: FAILED", notBlank.Steps.Last());
        }

        [Fact]
        public void OtpLockBytesAreProgrammedAndChecked()
        {
            void Lock(AlgoS25FLxxP.AlgoS25FLxxP a)
            {
                a.Otp.OtpLockBitProgrammingEnabled = true;
                // The lock value set here through OtpLockBits0X112 reads back at offset 0x12 of
                // region 1's data.
                a.Otp.OtpLockBits0X112.Value = 0xFE;
            }
            Assert.True(_bench.Run(HostStep.Program, Otp(_otp), settings: Lock).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Lock).Passed);
            // Lock programming is enabled but the byte keeps its default, which differs from the
            // stored 0xFE.
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => a.Otp.OtpLockBitProgrammingEnabled = true).Passed);
            Assert.Equal(0xFE, _bench.Run(HostStep.Read, regions: new[] { 1 }).RegionData[1][0x12]);

            byte[] other = (byte[])_otp.Clone();
            other[0x14] = 0x00;
            // Once locked, a changed byte at offset 0x14 can no longer be programmed.
            Assert.False(_bench.Run(HostStep.Program, Otp(other)).Passed);
        }

        [Fact]
        public void StatusAndConfigurationRegistersAreClearedSetVerifiedAndRead()
        {
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => { a.StatusReg = 0x1C; a.ConfigurationReg = 0x02; }).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => { a.StatusReg = 0x1C; a.ConfigurationReg = 0x02; }).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => { a.StatusReg = 0x0C; a.ConfigurationReg = 0x02; }).Passed);
            _bench.Run(HostStep.Read, regions: new[] { 1 });
            // After the Read, the algorithm instance holds the register value read from the chip.
            Assert.Equal(0x1C, _bench.Last.StatusReg);

            // Disabling all post-region operations keeps the registers from being rewritten after
            // the clear. The Read then shows SR 0x00 while CR keeps 0x02.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => a.PostRegionOperations.ForEach(op => op.Enabled = false)).Passed);
            _bench.Run(HostStep.Read, regions: new[] { 1 });
            Assert.Equal(0x00, _bench.Last.StatusReg);
            Assert.Equal(0x02, _bench.Last.ConfigurationReg);
        }
    }

    /// <summary>
    /// The jobs of the S25FL128P and of the S25FLxxP derived from it.
    /// </summary>
    public abstract class FlpTests<TAlgorithm> where TAlgorithm : AlgoS25FL128P.AlgoS25FL128P, new()
    {
        protected readonly Bench<TAlgorithm> _bench = new Bench<TAlgorithm>(ChipFamily.FlP);
        /// <summary>
        /// 0x30000 = 196,608 pseudo-random bytes from seed 5, the default flash image.
        /// </summary>
        private readonly byte[] _image = Bench<TAlgorithm>.Pattern(0x30000, 5);

        protected SimulatedFlashChip Chip => _bench.Hardware.Chip;

        /// <summary>
        /// Puts the image under region 0, the flash. With no argument it uses _image.
        /// </summary>
        protected Dictionary<int, byte[]> Flash(byte[] image = null) => new Dictionary<int, byte[]> { [0] = image ?? _image };

        [Fact]
        public void IdCheckPassesAndAnotherChipFails()
        {
            // A 16-byte 0xFF image verifies on the fresh, blank chip.
            Assert.True(_bench.Run(HostStep.Verify, Flash(Enumerable.Repeat((byte)0xFF, 16).ToArray())).Passed);
            // A chip with ID 01 02 20 fails after a single step.
            JobResult wrong = new Bench<TAlgorithm>(ChipFamily.FlP, new byte[] { 0x01, 0x02, 0x20 }).Run(HostStep.Program, Flash());
            Assert.False(wrong.Passed);
            Assert.Single(wrong.Steps);
            Assert.Contains("Device ID Error", wrong.Steps[0]);
        }

        [Fact]
        public void FlashIsProgrammedVerifiedAndRead()
        {
            Assert.True(_bench.Run(HostStep.Program, Flash()).Passed);
            Assert.True(_bench.Run(HostStep.Verify, Flash()).Passed);
            byte[] other = (byte[])_image.Clone();
            other[0x1234] ^= 0x20;
            Assert.False(_bench.Run(HostStep.Verify, Flash(other)).Passed);
            // The read-back region may be longer than the image, so only the image's length is
            // compared.
            Assert.Equal(_image, _bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0].Take(_image.Length));
        }

        [Fact]
        public void EraseAndBlankChecks()
        {
            Assert.True(_bench.Run(HostStep.Program, Flash(), bce: 2).Passed);
            JobResult notBlank = _bench.Run(HostStep.Program, Flash(), bce: 2);
            Assert.False(notBlank.Passed);
            Assert.StartsWith("BlankCheck            Flash: FAILED", notBlank.Steps.Last());

            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], bce: 1).Passed);
            Assert.True(Bench<TAlgorithm>.Blank(_bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0]));

            Assert.True(_bench.Run(HostStep.Program, Flash(), bce: 3).Passed);
            JobResult four = _bench.Run(HostStep.Program, Flash(), bce: 4);
            Assert.True(four.Passed);
            Assert.Contains(four.Steps, s => s.StartsWith("BlankCheckBeforeErase Flash: not blank"));
            // The Erase step must come before the passing Flash blank check.
            Assert.True(four.Steps.FindIndex(s => s.StartsWith("Erase")) < four.Steps.FindIndex(s => s.StartsWith("BlankCheck            Flash: ok")));
        }

        [Fact]
        public void VerifyOnlyWithEraseSelectedWarns()
        {
            // A verify-only job with bce 1 gets a code-200 warning but still passes.
            JobResult result = _bench.Run(HostStep.Verify, Flash(Enumerable.Repeat((byte)0xFF, 16).ToArray()), bce: 1);
            Assert.Contains(result.ValidationErrors, e => e.Code == 200 && e.Message.StartsWith("Warning"));
            Assert.True(result.Passed);
        }
    }
}
