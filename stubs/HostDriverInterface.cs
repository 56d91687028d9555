// Stand-in for the programmer host SDK's driver interface (DataIO.Viper.DriverInterface.Driver):
// the interfaces, attributes and enums that the algorithms use. The host itself is not part of this project.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface ISliceOperation : IOperation
    {
    }

    public interface IConsumeData : ISliceOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange();
    }

    public interface IConsumeDataV3 : IConsumeData
    {
    }

    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; set; }
        byte[] RepeatData { get; set; }
    }

    public interface IProduceData : ISliceOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange();
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// A run of NumberOfSlices slices starting at slice SliceOffset of a region, with their bytes.
    /// </summary>
    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long NumberOfSlices { get; }
        byte[] Data { get; }
        long Length { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public enum ExecutionFlowType
    {
        ProgramVerifyFlow,
        ReadFlow
    }

    public enum DriverOperationType
    {
        Run,
        Erase,
        BlankCheck,
        BlankCheckBeforeErase,
        Program,
        Verify,
        Read
    }

    /// <summary>
    /// One step of an operation queue: an IRun to run, or the regions a region step works on.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IOperation operation = null, int[] enabledRegions = null)
        {
            Type = type;
            Operation = operation;
            EnabledRegions = enabledRegions;
        }

        public DriverOperationType Type { get; }
        public IOperation Operation { get; }
        public int[] EnabledRegions { get; }
    }

    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }

        public static class Severity
        {
            public const int FatalError = 200;
        }
    }

    /// <summary>
    /// Validation codes by category, another spelling of the int code.
    /// </summary>
    public static class ValidationCategory
    {
        public const int Error = 200;
        public const int RangeError = 201;
    }

    /// <summary>
    /// Who may change a setting; a label the host shows, spelled differently from file to file.
    /// </summary>
    [Flags]
    public enum ConfigurationAccess
    {
        ReadOnly = 1,
        DEVICE = 2,
        WRITEONLY = 4,
        Settable = 8,
        ConfigurableAfterConnect = 16,
        Write = 32,
        WriteEnable = 64,
        ReadWrite = 128,
        ReadWriteAlways = 256,
        OperationEdit = 512,
        JobEdit = 1024,
        UserReadWrite = 2048,
        Editable = 4096,
        All = 8192,
        Environment = 16384,
        Algorithm = 32768,
        Public = 65536,
        Confidential = 131072,
        Intermediate = 262144,
        RW = 524288,
        RUN = 1048576,
        READ_ONLY = 2097152,
        ReadWriteProtectedBySecurityLevel = 4194304,
        ReadSet = 8388608,
        Corporate = 16777216,
        WriteOnlyProtectedBySecurityLevel = 33554432,
        DirectRw = 67108864,
    }

    /// <summary>
    /// How the host shows a setting; a label spelled differently from file to file.
    /// </summary>
    [Flags]
    public enum ConfigurationPresentation
    {
        Text = 1,
        Hexadecimal = 2,
        Array = 4,
        Normal = 8,
        ReadOnly = 16,
        EnableDisable = 32,
        Hex = 64,
        Binary = 128,
        HiddenFromUser = 256,
        LumenXAll = 512,
        Password = 1024,
        BinaryDown = 2048,
        ComboBoxSpecial = 4096,
        HexString = 8192,
        Dependent = 16384,
        Symbol = 32768,
        List = 65536,
        ComboBox = 131072,
        Basic = 262144,
        AsciiHexBox = 524288,
        Visible = 1048576,
        Hidden = 2097152,
        SPECIAL = 4194304,
        REGULAR = 8388608,
        HexadecimalString = 16777216,
        Boolean = 33554432,
        ByteArray = 67108864,
        BooleanCheck = 134217728,
        CheckBox = 268435456,
    }

    public enum Condition
    {
        Equals,
        EqualTo,
        EQUAL_TO,
        IsEqual,
    }

    public enum VoltageLevel
    {
        Vcc330 = 330,
        VoltageLevel330 = 330,
        V3_3 = 330,
        V_3_3 = 330,
        IoLevelx33 = 330,
        Volt3_30 = 330,
        SW33 = 330,
        V3P3 = 330,
        FPGA_VOLTAGE_LEVEL_1_8_VOLT = 180,
        Volt1800 = 180,
    }

    public enum ClockFrequency
    {
        Clock33MHz,
        ClockFrequency9,
        SpiClk40MHz,
        Mhz100,
        MaxSerialDesiredHz,
        Mhz108,
        FIXED_12MHZ,
        Mhz12P5,
        Mhz50,
        MEDIUM_SPEED_1_MHZ,
        ClockSpeed10MHz,
    }

    /// <summary>
    /// Validation codes, another spelling of the int code.
    /// </summary>
    public enum DriverValidationErrorType
    {
        NonFatalError = 200,
    }

    /// <summary>
    /// The values of JobProcessEnum: a program job or a verify-only job.
    /// </summary>
    public enum JobProcessType
    {
        ProgrammingOnly = 0,
        VerificationOnly = 1,
    }

    /// <summary>
    /// The values of JobBceProcessEnum: 1 erase, 2 blank check, 3 erase and blank check,
    /// 4 blank check, erase and blank check.
    /// </summary>
    public enum JobBceProcessType
    {
        EraseOnly = 1,
        EraseProgram = 2,
        BlankCheckProgram = 3,
        EraseBlankCheckProgram = 4,
    }

    /// <summary>
    /// The values of JobBceProcessEnum that erase: 1 erase, 3 erase and blank check, 4 blank check,
    /// erase and blank check.
    /// </summary>
    public enum ProcessJobOptions
    {
        Erase = 1,
        EraseWrite = 3,
        BlankCheckEraseWrite = 4,
    }

    /// <summary>
    /// A property the user can set; the host applies the values after Init.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name = null, ConfigurationAccess access = 0, string note = null, ConfigurationPresentation presentation = 0)
        {
            Description = name;
            Access = access;
            HelpText = note;
            Presentation = presentation;
        }

        public string Description { get; set; }
        public ConfigurationAccess Access { get; set; }
        public string HelpText { get; set; }
        public ConfigurationPresentation Presentation { get; set; }
    }

    /// <summary>
    /// Marks a field holding a memory region the user can select on the start page.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A setting the host shows only while the named switch of the same class has the given value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string dependsOn, Condition condition = Condition.Equals, bool value = true)
        {
            DependsOn = dependsOn;
        }

        public string DependsOn { get; }
    }
}

namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature
{
    /// <summary>
    /// A value the user sets for bytes of a special area, such as OTP lock bytes.
    /// </summary>
    public class SpecialFeature
    {
        public long Value { get; set; }
    }

    public class ImageSpecialFeature : SpecialFeature
    {
        public ImageSpecialFeature(long value, long address, long length)
        {
            Value = value;
        }
    }
}
