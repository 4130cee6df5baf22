// Stand-in for the host program's driver interface (DataIO.Viper.DriverInterface.Driver): the attributes,
// interfaces and types the drivers use, with only the members the drivers and example/ call.
using System;
using System.Collections.Generic;

namespace DataIO.Viper.DriverInterface.Driver
{
    [Flags]
    public enum ConfigurationAccess
    {
        ReadWrite = 1, SiteLevel = 2, Editable = 4, LockedTechnican = 8, LockedEngineering = 16,
        LockedCustomer = 32, CellTest = 64, Program = 128
    }

    public enum ConfigurationPresentation { CreatableComboBox, Hexadecimal, HexadecimalArray }

    /// <summary>Marks a setting the host shows and edits.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(ConfigurationAccess access) { }
        public ConfigurableAttribute(string caption, ConfigurationAccess access, string description) { }
        public ConfigurableAttribute(string caption, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation) { }
    }

    /// <summary>A job selection: the host offers the members of EnumType.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string caption, string description, Type enumType) { EnumType = enumType; }
        public Type EnumType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultManufacturerAttribute : Attribute
    {
        public DefaultManufacturerAttribute(string name, string code, int id) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultDeviceAttribute : Attribute
    {
        public DefaultDeviceAttribute(string device) { }
    }

    [Serializable]
    public class DeviceManufacturer
    {
        public DeviceManufacturer() { }
        public DeviceManufacturer(string name, string code, int id) { Name = name; Code = code; Id = id; }
        public string Name { get; set; }
        public string Code { get; set; }
        public int Id { get; set; }
    }

    public enum DriverReleaseStatus { Released }
    public enum DriverFamilyFlag { Flash }
    public class DriverValidationError { }

    public interface IDriverPerformance { }

    public interface IDriverVersioning
    {
        string AlgoTag { get; }
        string AlgoVersion { get; }
    }

    /// <summary>What the host calls on a driver.</summary>
    public interface IDriverV3
    {
        string Name { get; }
        DeviceManufacturer Manufacturer { get; }
        IDriverVersioning AlgoVersioning { get; }
        ulong DriverId { get; }
        IRun PowerUp { get; }
        IList<IRun> PreRegionOperations { get; }
        IList<IMemoryRegion> MemoryRegions { get; }
        IList<IRun> PostRegionOperations { get; }
        IRun PowerDown { get; }
        void Init();
        string Put(string cmd);
    }

    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool ModifiesDevice { get; }
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    /// <summary>An operation on a range of a region's slices.</summary>
    public interface ISliceOperation : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange(int[] rangeCrc);
    }

    /// <summary>Takes the host's data, one multi-slice at a time.</summary>
    public interface ISliceOperationV3 : ISliceOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IConsumeDataV3 : ISliceOperationV3 { }

    /// <summary>Hands the device's data to the host.</summary>
    public interface IProduceDataV3 : ISliceOperation
    {
        void Read(IMultiSlice dataSlice);
    }

    public interface IRepeatData { }
    public interface IRepeatDataV3 { }

    public interface IMultiSlice
    {
        int NumberOfSlices { get; }
        long SliceOffset { get; }
        byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long SliceCount { get; }
        long SliceSizeBytes { get; }
        IList<IOperation> Operations { get; }
    }

    public class MemoryRange { }

    public enum MemoryRegionCategory { Unknown }
    public enum ExecutionFlowType { Program, Verify }
    public enum DriverOperationType { PreProgram, Erase, Program, PostProgram, Verify }

    /// <summary>One step of an operation queue: an IRun, or the regions a region step covers.</summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation) : this(type, operation, null) { }

        public DriverOperation(DriverOperationType type, IRun operation, int[] regions)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; private set; }
        public IRun Operation { get; private set; }
        public int[] Regions { get; private set; }
    }
}
