// Stand-in for the programmer host's SDK: the base of a device algorithm, the shared SPI settings, and the
// host's own standard operations.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoDioBase
{
    /// <summary> Settings shared by the steps of one job. </summary>
    public class StdSpiAlgorithmSettings
    {
        public int DutId { get; set; }
        public int PageSize { get; set; }
        public int NumUserPages { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public bool Support4ByteAddressing { get; set; }
        public bool HasResetPin { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }
        public long OtpPageSize { get; set; }
        public byte StatusRegisterMask { get; set; }
        public JobOperation JobOperation { get; set; }
        public byte[] UniqueId { get; set; } = new byte[14];
        public byte[] StatusRegisterBeforeProgramming { get; set; } = new byte[1];
        public byte[] StatusRegisterAfterProgramming { get; set; } = new byte[1];
        public long ProgrammedBytes { get; set; }
        public string Failures { get; set; } = "None";
    }

    /// <summary> What the host loads: the part's description, its regions and its steps. </summary>
    public abstract class BaseAlgo
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public bool HasResetPin { get; set; }
        public string Keywords { get; set; }
        public int DeviceId { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public int NumUserPages { get; set; }
        public int PageSize { get; set; } = 256;
        public VoltageLevel IoVoltage { get; set; }
        public byte[] ChipId { get; set; }
        public long DriverId { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public bool Support4ByteAddressing { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public byte BlankState { get; set; } = 0xFF;
        public int DutId { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public List<int> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }
        /// <summary> The job the host runs: 0 programs, 1 verifies. </summary>
        public int JobProcessEnum { get; set; }
        /// <summary> Which erase and region-set steps a program job takes. </summary>
        public int JobBceProcessEnum { get; set; }

        public IAlgoFpgaV04 FpgaApi { get; set; }
        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }
        public List<IMemoryRegion> MemoryRegions { get; } = new List<IMemoryRegion>();
        public IList<MemoryRange> MemoryRanges { get; set; } = new List<MemoryRange>();
        public StdOperations.FlashOperationCrc32 FlashCrc32 { get; set; }
        public StdOperations.PowerUpOperation PowerUp { get; set; }
        public StdOperations.PowerDownOperation PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        public abstract void Init();

        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual string CollectDeviceInfo()
        {
            return "";
        }

        protected long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 24) | ((long)(version & 0xFF) << 16) | ((long)(algoTypeVersion & 0xFF) << 8) | (long)(algoFlavor & 0xFF);
        }

        protected List<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return Split(adapters).Select(int.Parse).ToList();
        }

        protected List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return Split(partNames).ToList();
        }

        /// <summary> Validates every step of the lists; true when any step reported an error. </summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params IList<IRun>[] lists)
        {
            bool failed = false;
            foreach (IRun op in lists.SelectMany(l => l).Where(o => o != null))
            {
                failed |= op.Validate(errors);
            }
            return failed;
        }

        private static IEnumerable<string> Split(string list)
        {
            return (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }
    }
}

namespace AlgoDioBase.StdOperations
{
    /// <summary> The host's own flash region and operation; the host programs the main array. </summary>
    public class FlashOperationCrc32 : MemoryRegionV4
    {
        public FlashOperationCrc32(string name, int numberOfPages, IDictionary<string, string> hwArguments, AlgoFpgaApiv04 api,
                                   StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
            : base(name, numberOfPages, parameters.PageSize, 0, parameters.BlankState, parameters.PageSize, false, 0, hwArguments)
        {
            ReadCommand = readCommand;
            WriteCommand = writeCommand;
        }

        public SQspiCommandParameters ReadCommand { get; }
        public SQspiCommandParameters WriteCommand { get; }
    }

    /// <summary> The host's own power-up. </summary>
    public class PowerUpOperation
    {
        public PowerUpOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters)
        {
            Api = api;
        }

        public AlgoFpgaApiv04 Api { get; }
    }

    /// <summary> The host's own power-down. </summary>
    public class PowerDownOperation
    {
        public PowerDownOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parameters)
        {
            Api = api;
        }

        public AlgoFpgaApiv04 Api { get; }
    }
}
