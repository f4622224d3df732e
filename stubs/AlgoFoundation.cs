// Stand-in for the programmer host's SDK: the attributes, enums and small classes that describe a part
// and its settings to the host.
using System;
using DataIO.LumenX.Utilities;

namespace AlgoFoundation
{
    /// <summary> What the steps do in a job: write then verify, verify only, or read back. </summary>
    public enum JobOperation
    {
        JobUndefined,
        ProgramVerify,
        VerifyOnly,
        ReadDevice
    }

    public enum ManufacturerList
    {
        Micron
    }

    public enum VoltageLevel
    {
        VoltageLevel1v8
    }

    [Flags]
    public enum ConfigurationAccess
    {
        Internal = 1,
        User = 2,
        AllUsers = 4,
        Running = 8,
        RW = 16,
        ReadWrite = 32
    }

    public enum ConfigurationPresentation
    {
        Default,
        Hex,
        HexByte,
        HexStringView,
        ShortHexByteArray
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string version)
        {
            Version = version;
        }

        public string Version { get; }
    }

    /// <summary> Marks a setting that the host shows to the user. </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string notes = "",
                                     ConfigurationPresentation presentation = ConfigurationPresentation.Default,
                                     NumberBase numberBase = 0, string unit = "", string minimum = "", string maximum = "",
                                     Condition condition = 0, object dependencyValue = null,
                                     DependencyOperand operand = DependencyOperand.And)
        {
            Name = name;
            Access = access;
            Notes = notes;
            Presentation = presentation;
        }

        public string Name { get; }
        public ConfigurationAccess Access { get; }
        public string Notes { get; }
        public ConfigurationPresentation Presentation { get; }
    }

    /// <summary> Names the memory region a property of the algorithm holds. </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace DataIO.LumenX.Utilities
{
    public enum NumberBase
    {
        Decimal
    }

    public enum Condition
    {
        Equal
    }

    public enum DependencyOperand
    {
        And
    }
}

namespace Algorithms.Base
{
    /// <summary> Shows a setting only while the named setting holds the given state. </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string name, int index, bool state)
        {
            Name = name;
            State = state;
        }

        public string Name { get; }
        public bool State { get; }
    }
}
