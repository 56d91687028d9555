/*
 * Tests the S25FL064L algorithm on one simulated bench: ID check, program and verify, full read,
 * the blank-check and erase modes chosen by bce, the security registers and their lock bit, status
 * and configuration registers, the unique ID report and validation errors. Each fact starts on its
 * own bench, because xUnit builds a new class instance per test. Jobs within a fact act on the
 * same chip in sequence.
 */
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using DataIO.Viper.Host;
using Xunit;

namespace MelmeTro.Tests
{
    public class S25FL064LTests
    {
        /// <summary>
        /// 0x8000 × 256 = 8,388,608 bytes, the size of region 0 as returned by a full read.
        /// </summary>
        private const int FlashSize = 0x8000 * 256;
        private readonly Bench<AlgoS25FL064L.AlgoS25FL064L> _bench = new Bench<AlgoS25FL064L.AlgoS25FL064L>(ChipFamily.FlL);
        /// <summary>
        /// The 70,000-byte image is shorter than the flash, so the rest of region 0 stays 0xFF.
        /// </summary>
        private readonly byte[] _image = Bench<AlgoS25FL064L.AlgoS25FL064L>.Pattern(70000, 1);

        private Dictionary<int, byte[]> Flash(byte[] image) => new Dictionary<int, byte[]> { [0] = image };

        /// <summary>
        /// Runs a Read job for one region and returns that region's bytes.
        /// </summary>
        private byte[] ReadRegion(int region) => _bench.Run(HostStep.Read, regions: new[] { region }).RegionData[region];

        [Fact]
        public void IdCheckPassesOnTheRightChipAndStopsAnotherBeforeWriting()
        {
            Assert.True(_bench.Run(HostStep.Program, Flash(_image)).Passed);

            // A bench whose chip reports different ID bytes.
            var other = new Bench<AlgoS25FL064L.AlgoS25FL064L>(ChipFamily.FlL, new byte[] { 0x01, 0x60, 0x18 });
            JobResult result = other.Run(HostStep.Program, Flash(_image));
            Assert.False(result.Passed);
            // The Device ID error is the only step, so the job stops before any erase or write.
            Assert.Single(result.Steps);
            Assert.Contains("Device ID Error", result.Steps[0]);
        }

        [Fact]
        public void ProgramThenVerifyOnlyPassesAndFailsAgainstOtherData()
        {
            JobResult program = _bench.Run(HostStep.Program, Flash(_image));
            Assert.True(program.Passed);
            // A Program job also runs a Verify step, and both report "Flash: ok".
            Assert.Contains(program.Steps, s => s.StartsWith("Program") && s.EndsWith("Flash: ok"));
            Assert.Contains(program.Steps, s => s.StartsWith("Verify") && s.EndsWith("Flash: ok"));

            Assert.True(_bench.Run(HostStep.Verify, Flash(_image)).Passed);
            byte[] other = (byte[])_image.Clone();
            // Flipping bit 0 of byte 40,000 (0x9C40) makes verify fail, and the last step reports
            // that address in hex.
            other[40000] ^= 0x01;
            JobResult mismatch = _bench.Run(HostStep.Verify, Flash(other));
            Assert.False(mismatch.Passed);
            Assert.Contains("0x9C40", mismatch.Steps.Last());
        }

        [Fact]
        public void ReadAllReturnsTheProgrammedDataAndTheRegisters()
        {
            byte[] register = Bench<AlgoS25FL064L.AlgoS25FL064L>.Pattern(256, 2);
            Assert.True(_bench.Run(HostStep.Program, new Dictionary<int, byte[]> { [0] = _image, [3] = register },
                settings: a => { a.StatusReg = 0x1C; a.ConfigReg1 = 0x40; }).Passed);

            JobResult read = _bench.Run(HostStep.Read);
            Assert.True(read.Passed);
            // A Read with no region list returns all five regions, 0 to 4.
            Assert.Equal(5, read.RegionData.Count);
            // 70,000 image bytes followed by 8,318,608 bytes of 0xFF.
            Assert.Equal(_image.Concat(Enumerable.Repeat((byte)0xFF, FlashSize - _image.Length)), read.RegionData[0]);
            Assert.Equal(register, read.RegionData[3]);
            Assert.True(Bench<AlgoS25FL064L.AlgoS25FL064L>.Blank(read.RegionData[1]));
            // _bench.Last holds the algorithm of the last job, whose register properties are set
            // from what the Read job read back.
            Assert.Equal(0x1C, _bench.Last.StatusReg);
            Assert.Equal(0x40, _bench.Last.ConfigReg1);
        }

        [Fact]
        public void EraseAndBlankCheckSteps()
        {
            byte[] register = Bench<AlgoS25FL064L.AlgoS25FL064L>.Pattern(256, 3);
            var both = new Dictionary<int, byte[]> { [0] = _image, [2] = register };
            // bce 2 adds a blank check before programming, so a second run on the now-programmed
            // chip fails at a BlankCheck step.
            Assert.True(_bench.Run(HostStep.Program, both, bce: 2).Passed);
            JobResult notBlank = _bench.Run(HostStep.Program, both, bce: 2);
            Assert.False(notBlank.Passed);
            Assert.StartsWith("BlankCheck ", notBlank.Steps.Last());

            // bce 1 with no regions only erases, which blanks both region 0 and region 2.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], bce: 1).Passed);
            Assert.True(Bench<AlgoS25FL064L.AlgoS25FL064L>.Blank(ReadRegion(0)));
            Assert.True(Bench<AlgoS25FL064L.AlgoS25FL064L>.Blank(ReadRegion(2)));

            Assert.True(_bench.Run(HostStep.Program, both, bce: 3).Passed);
            JobResult four = _bench.Run(HostStep.Program, both, bce: 4);
            Assert.True(four.Passed);
            // Words before the first space give the step kinds; "Run" steps are dropped. Each step
            // kind appears once per region, twice for the two regions, except the single Erase.
            string[] kinds = four.Steps.Select(s => s.Split(' ')[0]).Where(k => k != "Run").ToArray();
            Assert.Equal(new[] { "BlankCheckBeforeErase", "BlankCheckBeforeErase", "Erase", "BlankCheck", "BlankCheck",
                "Program", "Program", "Verify", "Verify" }, kinds);
            // The bce 3 job just before left data behind, so the first pre-erase blank check
            // reports "not blank" and still passes.
            Assert.Contains("not blank", four.Steps.First(s => s.StartsWith("BlankCheckBeforeErase")));
        }

        [Fact]
        public void SecurityRegistersProgramVerifyReadAndLockedOneIsRefused()
        {
            // Regions 1 to 4 each get a 256-byte pattern with second argument 11 to 14, so each
            // holds different data.
            var images = Enumerable.Range(1, 4).ToDictionary(r => r, r => Bench<AlgoS25FL064L.AlgoS25FL064L>.Pattern(256, 10 + r));
            Assert.True(_bench.Run(HostStep.Program, images, bce: 2).Passed);
            Assert.True(_bench.Run(HostStep.Verify, images).Passed);
            for (int r = 1; r <= 4; r++)
            {
                Assert.Equal(images[r], ReadRegion(r));
            }

            // LB1 (CR1 bit 3) locks security register 2 for good.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => a.ConfigReg1 = 0x08).Passed);
            // With LB1 set, the erase blanks security register 1 but leaves register 2's data.
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], bce: 1, settings: a => a.ConfigReg1 = 0x08).Passed);
            Assert.True(Bench<AlgoS25FL064L.AlgoS25FL064L>.Blank(ReadRegion(1)));
            Assert.Equal(images[2], ReadRegion(2));
            // Writing the locked register 2 is refused with "already protected", while register 1
            // can still be written.
            JobResult refused = _bench.Run(HostStep.Program, new Dictionary<int, byte[]> { [2] = images[1] }, settings: a => a.ConfigReg1 = 0x08);
            Assert.False(refused.Passed);
            Assert.Contains("already protected", refused.Steps.Last());
            Assert.True(_bench.Run(HostStep.Program, new Dictionary<int, byte[]> { [1] = images[1] }, settings: a => a.ConfigReg1 = 0x08).Passed);
        }

        [Fact]
        public void StatusAndConfigurationRegistersAreClearedSetCheckedAndRead()
        {
            Assert.True(_bench.Run(HostStep.Program, Flash(_image), settings: a => { a.StatusReg = 0x1C; a.ConfigReg1 = 0x42; }).Passed);
            Assert.True(_bench.Run(HostStep.Verify, Flash(_image), settings: a => { a.StatusReg = 0x1C; a.ConfigReg1 = 0x42; }).Passed);
            // The chip holds 0x1C, so expecting 0x18 fails, and the last step names the Status
            // Register.
            JobResult wrong = _bench.Run(HostStep.Verify, Flash(_image), settings: a => a.StatusReg = 0x18);
            Assert.False(wrong.Passed);
            Assert.Contains("Status Register", wrong.Steps.Last());

            // Without the post-region setup, the registers keep the pre-region clear values (SR 00, CR1 02).
            Assert.True(_bench.Run(HostStep.Program, Flash(_image), settings: a => a.PostRegionOperations[0].Enabled = false).Passed);
            _bench.Run(HostStep.Read, regions: new[] { 1 });
            Assert.Equal(0x00, _bench.Last.StatusReg);
            Assert.Equal(0x02, _bench.Last.ConfigReg1);
        }

        [Fact]
        public void RegisterValuesOutsideTheUsableMaskStopTheJob()
        {
            // 0x01 is outside the usable mask 0xFC (0x01 & ~0xFC = 0x01), so validation stops the
            // job before any step runs.
            JobResult result = _bench.Run(HostStep.Program, Flash(_image), settings: a => a.StatusReg = 0x01);
            Assert.False(result.Passed);
            Assert.Contains(result.ValidationErrors, e => e.Code == 200 && e.Message.Contains("Usable bit Mask:0xFC"));
            Assert.Empty(result.Steps);
        }

        [Fact]
        public void UniqueIdIsReadInEveryProgramJobAndReported()
        {
            JobResult result = _bench.Run(HostStep.Program, Flash(_image));
            string uniqueId = string.Join(" ", _bench.Hardware.Chip.UniqueId().Select(b => b.ToString("X2")));
            Assert.Contains(result.Steps, s => s.Contains("Read Unique ID: ok"));
            // DeviceInfo is exactly this JSON object, with the unique ID as space-joined hex
            // pairs.
            Assert.Equal("{\"deviceInfo\":{\"UniqueId\":\"" + uniqueId + "\"}}", result.DeviceInfo);
        }

        [Fact]
        public void VerifyOnlyWithEraseSelectedWarnsAndStillRuns()
        {
            // Selecting erase for a verify job only adds a code-200 warning. The job still passes
            // and runs an Erase step.
            JobResult result = _bench.Run(HostStep.Verify, regions: new[] { 1 }, bce: 3);
            Assert.Contains(result.ValidationErrors, e => e.Code == 200 && e.Message.StartsWith("Warning"));
            Assert.True(result.Passed);
            Assert.Contains(result.Steps, s => s.StartsWith("Erase"));
        }
    }
}
