using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlgoApi;
using DataIO.Viper.Host;
using MelmeTro.AlgoS25FS512S;
using Xunit;

namespace MelmeTro.Tests
{
    public class S25FS512STests : FssTests<AlgoS25FS512S.AlgoS25FS512S>
    {
    }

    public class S25FSxxSTests : FssTests<AlgoS25FSxxS.AlgoS25FSxxS>
    {
    }

    /// <summary>
    /// The jobs of the S25FS512S and of the S25FSxxS built on it.
    /// </summary>
    public abstract class FssTests<TAlgorithm> where TAlgorithm : AlgoS25FS512S.AlgoS25FS512S, new()
    {
        private readonly Bench<TAlgorithm> _bench = new Bench<TAlgorithm>(ChipFamily.FsS);
        private readonly byte[] _image = Bench<TAlgorithm>.Pattern(0x30000, 4);
        private readonly byte[] _ssr = Bench<TAlgorithm>.Pattern(1024, 3);
        private static readonly byte[] Password = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };

        private static void Set(TAlgorithm algorithm, params object[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                if (algorithm.GetType().GetProperty((string)pairs[i]) is { } property) property.SetValue(algorithm, pairs[i + 1]);
                Bench<TAlgorithm>.Set(algorithm, (string)pairs[i], pairs[i + 1]);
            }
        }

        private static object Get(TAlgorithm algorithm, string property) => algorithm.GetType().GetProperty(property).GetValue(algorithm);

        private object PostValue(string property) =>
            _bench.Last.PostRegionOperations.Select(op => op.GetType().GetProperty(property)?.GetValue(op)).First(v => v != null);

        private Dictionary<int, byte[]> Flash(byte[] image) => new Dictionary<int, byte[]> { [0] = image };

        private Dictionary<int, byte[]> Ssr() => new Dictionary<int, byte[]> { [1] = _ssr };

        /// <summary>
        /// A register of the chip's address space, read in SPI.
        /// </summary>
        private byte Register(long address) => _bench.Hardware.Chip.Read(0x65, address, 1)[0];

        private string ReadLog(System.Action<TAlgorithm> settings = null)
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            Assert.True(_bench.Run(HostStep.Read, regions: new[] { 1 }, settings: settings).Passed);
            Trace.Listeners.Remove(listener);
            return log.ToString();
        }

        [Fact]
        public void IdCheckDeviceSetupAndUniqueId()
        {
            JobResult result = _bench.Run(HostStep.Verify, regions: new int[0]);
            Assert.True(result.Passed);
            Assert.Equal(0x80, Register(0x800003) & 0x80);
            Assert.Contains(string.Join(" ", _bench.Hardware.Chip.UniqueId().Select(b => b.ToString("X2"))), result.DeviceInfo);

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
            int program = result.Steps.FindIndex(s => s.StartsWith("Program"));
            Assert.Contains("Enable QPI Mode", result.Steps[program - 1]);
            Assert.Contains("Disable QPI Mode", result.Steps[program + 2]);
            Assert.Equal(0, Register(0x800003) & 0x40);

            Assert.True(_bench.Run(HostStep.Verify, Flash(_image)).Passed);
            byte[] other = (byte[])_image.Clone();
            other[0x2FFFF] ^= 0x80;
            Assert.False(_bench.Run(HostStep.Verify, Flash(other)).Passed);
            Assert.Equal(_image, _bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0].Take(_image.Length));
        }

        [Fact]
        public void EraseAndBlankChecks()
        {
            Assert.True(_bench.Run(HostStep.Program, Flash(_image), bce: 2).Passed);
            JobResult notBlank = _bench.Run(HostStep.Program, Flash(_image), bce: 2);
            Assert.False(notBlank.Passed);
            Assert.StartsWith("BlankCheck            Flash: FAILED", notBlank.Steps.Last());

            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], bce: 1).Passed);
            Assert.True(Bench<TAlgorithm>.Blank(_bench.Run(HostStep.Read, regions: new[] { 0 }).RegionData[0]));

            // A top hybrid layout erases its 4 KB sectors at the top of the array.
            Assert.True(_bench.Run(HostStep.Program, Flash(_image), bce: 3, settings: a => Set(a, "NonVolatileConfReg1", (byte)0x04)).Passed);
            JobResult four = _bench.Run(HostStep.Program, Flash(_image), bce: 4);
            Assert.True(four.Passed);
            Assert.Contains(four.Steps, s => s.StartsWith("BlankCheckBeforeErase Flash: not blank"));
            Assert.True(four.Steps.FindIndex(s => s.StartsWith("Erase")) < four.Steps.FindIndex(s => s.StartsWith("BlankCheck            Flash: ok")));
        }

        [Fact]
        public void SecureSiliconRegionIsProgrammedVerifiedReadAndBlankChecked()
        {
            Assert.True(_bench.Run(HostStep.Program, Ssr(), bce: 2).Passed);
            Assert.True(_bench.Run(HostStep.Verify, Ssr()).Passed);
            byte[] other = (byte[])_ssr.Clone();
            other[31 * 32] ^= 0x01;
            Assert.False(_bench.Run(HostStep.Verify, new Dictionary<int, byte[]> { [1] = other }).Passed);
            Assert.Equal(_ssr.Skip(32), _bench.Run(HostStep.Read, regions: new[] { 1 }).RegionData[1].Skip(32));
            JobResult notBlank = _bench.Run(HostStep.Program, Ssr(), bce: 2);
            Assert.False(notBlank.Passed);
            Assert.StartsWith("BlankCheck            Secure Silicon Region: FAILED", notBlank.Steps.Last());
        }

        [Fact]
        public void SsrLockBitsAreProgrammedVerifiedAndRead()
        {
            void Lock(TAlgorithm a, long value)
            {
                a.SecureSiliconRegion.SsrLockBitProgrammingEnabled = true;
                a.SecureSiliconRegion.OtpLockBits0X10.Value = value;
            }
            // Region 1 stays blank and is locked, so programming it later is refused.
            byte[] blankRegion1 = (byte[])_ssr.Clone();
            System.Array.Fill(blankRegion1, (byte)0xFF, 32, 32);
            Assert.True(_bench.Run(HostStep.Program, new Dictionary<int, byte[]> { [1] = blankRegion1 }, settings: a => Lock(a, 0xFD)).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Lock(a, 0xFD)).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Lock(a, 0xF9)).Passed);
            Assert.Contains("Lock byte value at address 0x10 - 0x:FD", ReadLog());
            Assert.Equal(0xFD, _bench.Run(HostStep.Read, regions: new[] { 1 }).RegionData[1][0x10]);
            Assert.False(_bench.Run(HostStep.Program, Ssr()).Passed);
        }

        [Fact]
        public void PasswordUnlockPpbClearAndRegistersClearedBeforeProgramming()
        {
            void PasswordMode(TAlgorithm a) => Set(a, "Password", Password, "ProtectionTypeSelection", ProtectionType.PasswordProtectionMode);
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); Set(a, "PersistentProtectionBits", "3", "StatusReg", (byte)0x0C); }).Passed);
            Assert.False(_bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); Set(a, "Password", new byte[8]); }).Passed);
            JobResult result = _bench.Run(HostStep.Program, regions: new int[0],
                settings: a => { PasswordMode(a); a.PostRegionOperations.ForEach(op => op.Enabled = false); });
            Assert.True(result.Passed);
            Assert.Equal(0x0C, Register(0x000000));
            Assert.Equal(0x00, Register(0x800000));
            string log = ReadLog(PasswordMode);
            Assert.Contains("Persistent Protection Registers 0 - ", log);
            Assert.DoesNotContain("Protected", log);
        }

        [Fact]
        public void StatusAndConfigurationRegistersAreSetVerifiedAndRead()
        {
            void Registers(TAlgorithm a) => Set(a, "StatusReg", (byte)0x0C, "NonVolatileConfReg1", (byte)0x06, "NonVolatileConfReg2", (byte)0x48,
                "NonVolatileConfReg3", (byte)0x08, "NonVolatileConfReg4", (byte)0x30);
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: Registers).Passed);
            Assert.Equal(new byte[] { 0x0C, 0x06, 0x48, 0x08, 0x30 }, new long[] { 0, 2, 3, 4, 5 }.Select(Register));

            // CR2NV selects QPI, so the chip now powers up in QPI and the ID check finds it there.
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: Registers).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => { Registers(a); Set(a, "NonVolatileConfReg4", (byte)0x10); }).Passed);
            ReadLog();
            Assert.Equal(new object[] { (byte)0x0C, (byte)0x06, (byte)0x48, (byte)0x08, (byte)0x30 },
                new[] { "StatusReg", "NonVolatileConfReg1", "NonVolatileConfReg2", "NonVolatileConfReg3", "NonVolatileConfReg4" }.Select(p => Get(_bench.Last, p)));
        }

        [Fact]
        public void PpbProtectionFromARangeString()
        {
            Assert.True(_bench.Run(HostStep.Program, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13,22-27")).Passed);
            Assert.True(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13,22-27")).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => Set(a, "PersistentProtectionBits", "13,22-26")).Passed);
            Assert.Contains("Persistent Protection Registers 22 - 27 == 0x00 - Protected", ReadLog());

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
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0], settings: a => { Registers(a); Set(a, "DataLearningRegister", (byte)0x55); }).Passed);
            Assert.False(_bench.Run(HostStep.Verify, regions: new int[0],
                settings: a => { Registers(a); Set(a, "ProtectionTypeSelection", ProtectionType.PasswordProtectionMode); }).Passed);

            string log = ReadLog();
            Assert.Equal(Password, PostValue("Password"));
            Assert.Equal((byte)0x5A, PostValue("DataLearningRegister"));
            Assert.Contains("Read - Advanced Sector Protection Register (Protection Type Mode): 0xFD", log);
        }
    }
}
