// Stand-in for the programmer host's SDK: the operation interfaces, the queue entries and the validation
// error that the host's job runner works with.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        bool Optional { get; }
        string Name { get; }
        bool ModifiesDevice { get; }
        bool Enabled { get; set; }
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        string Get(string msg);
        string Put(string cmd);
    }

    /// <summary> A step the host runs as a whole. </summary>
    public interface IRun : IOperation
    {
        bool RunSerial { get; }
        void Run();
        byte[] GetData(byte[] dat);
        byte[] PutData(byte[] dat);
    }

    public interface IMemoryRegion
    {
        string Name { get; }
    }

    public interface IMultiSlice
    {
        byte[] Data { get; }
        long Length { get; }
        long NumberOfSlices { get; }
        long SliceOffset { get; }
    }

    /// <summary> A region operation that takes the image, a slice at a time. </summary>
    public interface IConsumeData : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange();
    }

    public interface IConsumeDataV3 : IConsumeData
    {
        void EndRange(int[] rangeCrcs);
    }

    /// <summary> A region operation that compares the device with one repeated pattern. </summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; set; }
        byte[] RepeatData { get; set; }
    }

    /// <summary> A region operation that reads the device into the slices. </summary>
    public interface IProduceData : IOperation
    {
        long SliceSize { get; set; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange();
    }

    public class MultiSlice : IMultiSlice
    {
        public MultiSlice(byte[] data, long sliceOffset = 0)
        {
            Data = data;
            SliceOffset = sliceOffset;
        }

        public byte[] Data { get; }
        public long Length => Data.Length;
        public long NumberOfSlices => 1;
        public long SliceOffset { get; }
    }

    /// <summary> An image loaded for one region. </summary>
    public class MemoryRange
    {
        public MemoryRange(int memoryRegionIndex, byte[] data)
        {
            MemoryRegionIndex = memoryRegionIndex;
            Data = data;
        }

        public int MemoryRegionIndex { get; }
        public byte[] Data { get; }
    }

    public class DriverValidationError
    {
        public enum Errors
        {
            InvalidSetting = 100
        }

        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public DriverValidationError(Enum code, string message) : this(Convert.ToInt32(code), message)
        {
        }

        public int Code { get; }
        public string Message { get; }
    }

    public enum ExecutionFlowType
    {
        Single,
        Parallel
    }

    public enum DriverOperationType
    {
        OperationExecution,
        OperationExecutionAll,
        OperationExecutionSetAll,
        OperationExecutionSetDesignated,
        MemoryErase,
        MemoryEraseVerify,
        MemoryProgram
    }

    /// <summary> One entry of the queue: a step to run, or region work for the listed regions. </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary> A memory region: its size and the operations the host runs over its image. </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numberOfSlices, long sliceSize, long startAddress, byte erasedValue,
                              long alignment, bool readOnly, int flags, IDictionary<string, string> features)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSize = sliceSize;
            ErasedValue = erasedValue;
            Features = features;
        }

        public string Name { get; }
        public long NumberOfSlices { get; }
        public long SliceSize { get; }
        public byte ErasedValue { get; }
        public IDictionary<string, string> Features { get; }
        public List<IOperation> Operations { get; } = new List<IOperation>();
        public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();
    }
}
