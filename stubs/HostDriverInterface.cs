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
        bool Optional { get; }
        bool Enabled { get; set; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        string Get(string msg);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        bool RunSerial { get; }
        void Run();
        byte[] GetData(byte[] data);
        byte[] PutData(byte[] data);
    }

    public interface ISliceOperation : IOperation
    {
        long SliceSize { get; }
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
        void EndRange(int[] rangeCrcs);
    }

    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; set; }
        byte[] RepeatData { get; set; }
    }

    public interface IProduceData : ISliceOperation
    {
        new long SliceSize { get; set; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange();
    }

    public interface IMemoryRegion
    {
        string Name { get; }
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
    }

    [Flags]
    public enum ConfigurationAccess
    {
        ReadOnly = 1,
        DEVICE = 2,
        WRITEONLY = 4,
        Settable = 8,
    }

    [Flags]
    public enum ConfigurationPresentation
    {
        Text = 1,
        Hexadecimal = 2,
    }

    public enum VoltageLevel
    {
        Vcc330 = 330,
    }

    public enum ClockFrequency
    {
        Clock33MHz,
    }

    /// <summary>
    /// A property the user can set; the host applies the values after Init.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string note = null, ConfigurationPresentation presentation = 0)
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
}
