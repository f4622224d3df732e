/*
 * Describes one serial NOR flash part to the programming framework and turns a job choice into an
 * ordered list of driver steps. The constructor fills fixed device properties and builds a help
 * text for the register settings. Init builds one shared AlgoMt35AlgorithmSettings object,
 * Parameters, and passes it to every memory region and operation, then fills the pre-region and
 * post-region operation lists. ConstructOperationQueue picks entries from those lists by position,
 * so Init must run first. CollectDeviceInfo reads the values stored on Parameters into a logged
 * JSON string and then resets them for the next device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;

namespace AlgoLorririaMT35X
{
    /// <summary>
    /// Inherits the device properties and the region and operation lists from BaseAlgo;
    /// ConstructOperationQueue is the member that implements IDriverOperationQueue.
    /// </summary>
    public class AlgoMt35X : BaseAlgo, IDriverOperationQueue
    {
        /// <summary>
        /// Sets plain property values only; regions, operations and Parameters do not exist until
        /// Init runs.
        /// </summary>
        public AlgoMt35X() : base()
        {
            Name = "Micron MT35X support";
            DriverFeature = "Basic MT35X support";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            Manufacturer = ManufacturerList.Micron;
            HasResetPin = true;
            Keywords = "Serial NOR Flash, FBGA-Code: RW334";
            DeviceId = 0x4F09;
            MemorySize = "256MBit";
            DeviceMenuName = "MT35XU256ABA1G12-0AUT";
            // Kept as a comma-separated string; Init splits it and AdapterListString into lists.
            PartNamesString = "MT35XU256ABA1G12-0AUT";
            DevicePackage = "PBGA24";
            AdapterListString = "110122,210122,310122";
            NumUserPages = 131072;      // 256Mbit
            IoVoltage = VoltageLevel.VoltageLevel1v8;
            // Set here before the FootNotes branch below reads it.
            BootInDdr8Mode = false;
            ChipId = new byte[] { 0x2C, 0x5B, 0x19, 0x10, 0x41, 0x00 };            // Expected
            // Six bytes, one for each byte of ChipId; Init copies both into Parameters.
            ChipIdMask = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x6F, 0xFF };
            // Built from four properties set above, so those lines must come first; changing any
            // of them later leaves DriverId as it is.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            // Init copies both timeouts into Parameters; EraseTimeoutMs is not set here and keeps
            // the inherited value.
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.MaximumSignalingRate;
            Support4ByteAddressing = true;

            // User-facing help text built from several pieces; only the I/O Mode line depends on a
            // setting.
            FootNotes = "Register definition:\r\n" +
                        "Status Register:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "   7         Status Register Write Enable    0: Enabled (Default), 1: Disabled\r\n" +
                        "   5         Top/Bottom                      0: Top (Default), 1: Bottom\r\n" +
                        "6, 4-2       BP[3:0]                         See Protected Area table\r\n\r\n" +

                        "Nonvolatile Configuration Register:\r\n" +
                        " Address     Name                            Settings:";

            // BootInDdr8Mode was set to false a few lines above, so the constructor takes this
            // branch; FootNotes is built only here, so setting the property later leaves this text
            // as it is.
            if (!BootInDdr8Mode)
            {
                FootNotes = FootNotes +
                        "\r\n   0         I/O Mode:                       FFh: Default, DFh: Ext SPI / w DQS, E7h: Octal DDR, C7h: Octal DDR / w DQS";
            }
            else
            {
                FootNotes = FootNotes +
                        "\r\n   0         I/O Mode:                       Do not modify as chip is configured in Boot DDR x8";
            }

            FootNotes = FootNotes +
                        "\r\n   1         Dummy cycle Configuration       1Fh: Default, 00h: Identical to 1Fh, 01h-1Eh: 1 to 30 Dummy Cycles\r\n" +
                        "   2         Reserved\r\n" +
                        "   3         Prog.Output strength            FFh: 50ohm (Default), FEh: 35ohm, FDh: 25ohm, FCh: 18ohm\r\n" +
                        "   4         Reserved\r\n" +
                        "   5         Beyond 128Mb address config     FFh: 3 - byte address (Default), FEh: 4 - byte address\r\n" +
                        "   6         XIP config                      FFh: XIP Disabled (Default), FEh: 8IOFR, FDh: 8OFR, F8h: FAST READ\r\n" +
                        "   7         Wrap Config                     FFh: Continuous (Default), FEh: 64-byte, FD: 32-byte, FC: 16-byte\r\n\r\n";

            FootNotes = FootNotes +
                        "OTP Array Control Byte (Byte 64):\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "  7-1        Reserved                        1: Default\r\n" +
                        "   0         OTP Control Bit                 1: Unlock (Default), 0: Lock (OTP)\r\n\r\n";

            FootNotes = FootNotes +
                        "Advanced Sector Protection Register\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "  15-3       Reserved - will read as 1\r\n" +
                        "   2         Password Protection Lock        0: Enabled (OTP), 1: Disabled (Default)\r\n" +
                        "   1         Persistent Protection Lock      0: Enabled (OTP), 1: Disabled (Default)\r\n" +
                        "   0         Reserved - will read as 1\r\n\r\n";

            FootNotes = FootNotes +
                        "Password Register:\r\n" +
                        "  Bit        Name                            Settings:\r\n" +
                        "  63-0       Password                        64-bit Password (OTP)";

            // Sector count from the total byte size, PageSize times NumUserPages; the help text
            // shows it as a zero-based range, so a count of 256 would read "indexed 0 - 255".
            long numSectors = AlgoMt35NvLockBits.SectorsCount(PageSize * NumUserPages);

            FootNotes = FootNotes +
                        "\r\n\r\nAdditional Notes:\r\n" +
                        "\r\n    Password is OTP. Any attempts to reprogram or erase the password will fail." +
                        "\r\n    If device's password has already been programmed, the correct password must be provided for verification." +
                        "\r\n    When in Password Protection Lock, the correct password must be provided to unlock programming of the Lock Bits." +
                        "\r\n    Verify Only cannot be used to verify password in this mode." +
                        "\r\n    When in Sector Protection Lock, password feature is disabled." +
                        "\r\n\r\n";


            FootNotes = FootNotes +
                        "\r\n    Lock Bits Security default to 0xFF" +
                        "\r\n    Setting a sector to 0x00 will protect the data in that sector from modification.";

            FootNotes = FootNotes +
                        "\r\n\r\n    This device has " + numSectors + " sectors, indexed 0 - " + (numSectors - 1);

            // Describes the input syntax for lock bit indexes: one index, a low-high range with a
            // hyphen, or a comma-separated mix of both.
            FootNotes = FootNotes +
                        "\r\n\r\n    To set Lock Bits Security, enter its index" +
                        "\r\n    Example: To set Sector at index 13, enter 13" +
                        "\r\n\r\n    To set a range, separate the low and high register indexes with a hyphen" +
                        "\r\n    Example: To set Sectors at indexes 3 - 17, enter 3-17" +
                        "\r\n\r\n    To specify multiple indexes or ranges, separate the indexes or ranges with a comma" +
                        "\r\n    Example: To set Sectors at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            PinResourceFilter = new string[] { "EX1", "EX9", "EX10", "EX11", "EX12", "EX13", "EX14", "EX15", "EX16", "EX17&SKIP", "EX18" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Read in the constructor for the help text and in Init, which uses it to choose which
        /// config-register operation goes into PostRegionOperations.
        /// </summary>
        [Configurable("Boot in DDR 8 from Factory", ConfigurationAccess.RW, "Micron IO configuration")]
        public bool BootInDdr8Mode { get; set; }

        /// <summary>
        /// Writable by the user; Init copies whatever value it holds at that time into
        /// Parameters.ChipIdMask.
        /// </summary>
        [Configurable("Device Chip ID Mask - Byte Array ", ConfigurationAccess.RW, "Mask Defined by Algo in HEX", ConfigurationPresentation.HexStringView)]
        public byte[] ChipIdMask { get; set; }

        /// <summary>
        /// Null until Init creates it; the same instance goes to every region and operation, and
        /// CollectDeviceInfo reads it and resets it.
        /// </summary>
        public AlgoMt35AlgorithmSettings Parameters { get; set; }

        [MemoryRegion("OTP")]
        public AlgoMt35Otp Otp { get; set; }

        [Configurable("Device Password", ConfigurationAccess.Internal)]
        public byte[] Password { get; set; }

        /// <summary>
        /// Rebuilt on each Validate call by StoreCurrentImageSizes; bit 0 set means an image range
        /// targets the OTP region.
        /// </summary>
        [Configurable("OTP File Flag", ConfigurationAccess.Internal)]
        public byte OtpFileFlag { get; set; }


        /// <summary>
        /// Builds the regions and operations in a fixed order; ConstructOperationQueue depends on
        /// both the region order and the list positions created here.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast gives null instead of throwing when FpgaApi is another type; that value
            // is passed unchanged to every region and operation below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Modify Quad Command Parameters for Micron MT35X 256Mb Data Memory
            SQspiCommandParameters qspiCmdParam = new SQspiCommandParameters
            (
                "Read 4 Byte Addressing",          // name
                0x7C,     // command
                1,          // write bits        
                1,          // address bits      
                8,          // address byte      
                4,          // data bits         
                0,          // mode bytes 
                8           // dummy cycles
            );

            // Modify Quad Command Parameters for Micron MT35X 256Mb Data Memory
            // Write Command (0x84/0x88), all devices
            // Config[7:6] = 01b => 64 - byte burst
            // write 64 bytes along with command
            // device will internally generate AddressReset and NoOperation Sequences
            SQspiCommandParameters qspiCmdParamWrite = new SQspiCommandParameters
            (
                "Write 4 Byte Addressing",        // name
                0x84,   // command
                1,        // write bits       
                1,        // address bits     
                8,        // address bytes    
                4,        // data bits        
                0,        // mode bytes       
                0,        // dummy cycles     
                0x70,     // ppCmd              
                6,        // ppCmdCount       
                0xFFFFFF5F, // ppAddrResetCmd       
                0x80,     // ppNopCmd            
                0xFFFFFF89  // ppEndCmd            
            );

            // The object initializer copies the property values as they stand now, so
            // configuration must be final before Init; OTP page size, the volatile register image
            // and the status mask exist only here.
            Parameters = new AlgoMt35AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                Support4ByteAddressing = Support4ByteAddressing,
                HasResetPin = HasResetPin,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,

                ChipId = ChipId,
                ChipIdMask = ChipIdMask,
                BlankState = BlankState,
                // OTP
                OtpPageSize = 64,
                // Volatile Configuration Register
                ValueVolatileConfRegister = new byte[] { 0xFF, 0x1F, 0x00, 0xFF, 0x00, 0xFE, 0xFF, 0xFF },
                StatusRegisterMask = 0xFC
            };


            IDictionary<string, string> hwArguments = new Dictionary<string, string>
            {
                { "MaxSubRangeSize", "8388608" } // For compare operation, Viper needs subranges less than or equal to size of 1 block operation. Setting Maximum block size as 8 MB.
            };

            // The flash region gets both command sets, the read and the write, plus the sub-range
            // limit for compare.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, hwArguments, FpgaApiV04, Parameters, qspiCmdParam, qspiCmdParamWrite);
            // Flash is added first and OTP second; ConstructOperationQueue and
            // StoreCurrentImageSizes address these two regions as indexes 0 and 1.
            MemoryRegions.Add(FlashCrc32);

            // Passed only to the OTP region; the flash region gets hwArguments instead.
            IDictionary<string, string> flashArg = new Dictionary<string, string> { {"IsDataAlgoBound", "true"} };

            Otp = new AlgoMt35Otp("OTP", flashArg, FpgaApiV04, Parameters);
            MemoryRegions.Add(Otp);

            // Enqueue Operations
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // PreRegion Operations
            PreRegionOperations.Add(new AlgoMt35IdCheck(FpgaApiV04, Parameters));
            // With the Id check added just above at index 0, these take indexes 1 to 4 (OTP
            // control byte check, status clear, NV lock bit clear, status read);
            // ConstructOperationQueue picks entries by these indexes, so inserting or reordering
            // here changes which step each queue entry runs.
            PreRegionOperations.Add(new AlgoMt35CheckOtpControlByte(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMt35ClearStatusRegister(FpgaApiV04, Parameters, 0));
            PreRegionOperations.Add(new AlgoMt35ClearNvLockBits(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMt35ReadStatusRegister(FpgaApiV04, Parameters));

            // PostRegion Operations
            PostRegionOperations.Add(new AlgoMt35StatusRegister(FpgaApiV04, Parameters));

            // Exactly one of the two config-register operations is added, so the post-region list
            // always has six entries, queued in the order they are added.
            if (BootInDdr8Mode)
            {
                PostRegionOperations.Add(new AlgoMt35ConfigRegisterBootDdr8Mode(FpgaApiV04, Parameters));
            }
            else
            {
                PostRegionOperations.Add(new AlgoMt35ConfigRegister(FpgaApiV04, Parameters));
            }

            PostRegionOperations.Add(new AlgoMt35OtpControlByte(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMt35NvLockBits(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMt35Password(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoMt35SectorProtectionRegister(FpgaApiV04, Parameters));

            // Used by the MemoryErase step that ConstructOperationQueue adds for BCE values 1, 3
            // and 4.
            EraseOperation = new AlgoMt35Erase(FpgaApiV04, Parameters);

        }

        // Collect UniqueId, Registers, and NV Lock Bits
        public override string CollectDeviceInfo()
        {
            // Formats the six bytes in Parameters.ChipId as two-digit uppercase hex separated by
            // spaces; indexes 0 to 5 need an array of at least six bytes.
            string jedecId = $"{Parameters.ChipId[0]:X2} {Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2} {Parameters.ChipId[3]:X2} {Parameters.ChipId[4]:X2} {Parameters.ChipId[5]:X2}";

            string uniqueId =
                FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);

            // Single-byte values are wrapped in one-element arrays so the same buffer formatter
            // handles bytes and whole registers; only the first status byte is reported.
            string preStatus =
                FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.StatusRegisterBeforeProgramming[0] });

            string postStatus =
                FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.StatusRegisterAfterProgramming[0] });

            string preConfig =
                FpgaApi.CreateStringFromBuffer("", Parameters.ConfigRegisterBeforeProgramming);

            string postConfig =
                FpgaApi.CreateStringFromBuffer("", Parameters.ConfigRegisterAfterProgramming);

            string preOtp =
                FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.OtpLockBeforeProgramming });

            string postOtp =
                FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.OtpLockAfterProgramming });

            string preSecProtReg =
                FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.SectorProtSecRegBeforeProgramming });

            string postSecProtReg =
                FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.SectorProtSecRegAfterProgramming });

            // Eight uppercase hex digits with leading zeros, so 4096 programmed bytes gives
            // "00001000".
            string programmedBytes =
                $"{Parameters.ProgrammedBytes:X8}";

            // Serialized with the property names as keys, and the empty dataVersion object becomes
            // {}. PreConfig and PostConfig keep the first 24 characters, and Substring throws if
            // the formatted string is shorter. NvLockBitsState trims spaces and then commas, so
            // "3,5, " becomes "3,5".
            var jsonObject = new
            {
                data = new
                {
                    JedecId = jedecId,
                    UniqueId = uniqueId,
                    PreStatus = preStatus.TrimEnd(' '),
                    PostStatus = postStatus.TrimEnd(' '),
                    PreConfig = preConfig.Substring(0, 24).TrimEnd(' '),
                    PostConfig = postConfig.Substring(0, 24).TrimEnd(' '),
                    PreOtp = preOtp.TrimEnd(' '),
                    PostOtp = postOtp.TrimEnd(' '),
                    PreSecProtReg = preSecProtReg.TrimEnd(' '),
                    PostSecProtReg = postSecProtReg.TrimEnd(' '),
                    IsPasswordProtected = Parameters.PasswordProtected.TrimEnd(' '),
                    NvLockBitsState = Parameters.NvLockBitsAfterProgramming.TrimEnd(' ').TrimEnd(','),
                    ProgrammedBytes = programmedBytes.TrimEnd(' '),
                    ReadAfterWriteFailures = Parameters.Failures.TrimEnd(' ')
                },
                dataVersion = new
                {
                }
            };

            // the jsonString should look like the following:
            //  {
            //     "data": {
            //         "JedecId": "2C 5B 19 10 41 00",
            //         "UniqueId": "0x2C3BE454536F6C6F",
            //         "PreStatus": "0x00",
            //         "PostStatus": "0x83",
            //         "PreConfig": "0xFF 0xFF 0xFF 0xFF 0xFF 0xFF",
            //         "PostConfig": "0xFF 0xFF 0xFF 0xFF 0xFF 0xFF",
            //         "PreOtp": "0xFF",
            //         "PostOtp": "0xFE",
            //         "PreSecProtReg": "0xFF",
            //         "PostSecProtReg": "0xFF",
            //         "IsPasswordProtected": "Password is NOT Protected",
            //         "NvLockBitsState": "All Sectors Unlocked",
            //         "ProgrammedBytes": "00000000",
            //         "ReadAfterWriteFailures": "0x00000000, 0x00000000, 0x00000000"
            //     },
            //     "dataVersion": {}
            // }

            string jsonString = JsonConvert.SerializeObject(jsonObject);
            // Passing the JSON as an argument keeps its braces from being read as format
            // placeholders.
            Logger.Info("{0}", jsonString);

            // Clear unique Id after storing in Result File
            // Clear Registers after storing in Result File
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            // Array.Clear zeroes the elements in place and keeps the lengths, so the [0] reads
            // above still find an element on the next call.
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Array.Clear(Parameters.ConfigRegisterBeforeProgramming, 0, Parameters.ConfigRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.ConfigRegisterAfterProgramming, 0, Parameters.ConfigRegisterAfterProgramming.Length);
            // Resets the values reported for one device so the next device's JSON does not show
            // them again.
            Parameters.OtpLockBeforeProgramming = 0;
            Parameters.OtpLockAfterProgramming = 0;
            Parameters.SectorProtSecRegBeforeProgramming = 0;
            Parameters.SectorProtSecRegAfterProgramming = 0;
            // These texts are what the next JSON reports if nothing sets these strings before
            // then.
            Parameters.PasswordProtected = "Password is NOT Protected";
            Parameters.NvLockBitsAfterProgramming = "NOT ENABLED";

            // Clear Programmed Bytes 
            Parameters.ProgrammedBytes = 0;

            // Clear Failures
            Parameters.Failures = "None";

            // Returns the same string that was logged.
            return jsonString;
        }

        // Construct Operation Queue
        // enabledRegions holds index of region to 'program'
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // A new queue on each call; steps run in the order they are enqueued.
            Queue<DriverOperation> retVal = new Queue<DriverOperation>();

            // JobProcessEnum is read as an integer. 0 is the program job and 1 is the verify job in
            // the switches below.
            int jobIntVal = Convert.ToInt32(JobProcessEnum);

            // For the Single flow, JobOperation is stored on Parameters before any step is queued,
            // so every operation sharing Parameters sees the same job mode.
            if(type == ExecutionFlowType.Single)
            {
                // Any JobProcessEnum value other than 0 is treated as VerifyOnly, not only 1.
                Parameters.JobOperation = jobIntVal == 0 ? JobOperation.ProgramVerify : JobOperation.VerifyOnly;

                // The Id check and status read come first in every Single flow job.
                retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecution, PreRegionOperations[0], null));   // Id Check
                retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecution, PreRegionOperations[4], null));   // Read Status Register

                if (Parameters.JobOperation == JobOperation.ProgramVerify)
                {
                    // These pre-checks run only for ProgramVerify. VerifyOnly goes straight to the
                    // erase and program steps.
                    retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecution, PreRegionOperations[1], null)); // Otp Check
                    retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecution, PreRegionOperations[2], null)); // Status Register Check
                    retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecution, PreRegionOperations[3], null)); // Clear NV Lock Bits Check

                    // OTP region work in the program job is set up before the erase and program
                    // steps, and only when region 1 is enabled.
                    if (enabledRegions != null && enabledRegions.Contains(1))
                    {
                        // A SetAll step on region 1 that goes ahead of all the BCE steps below.
                        retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecutionSetAll, null, new[] { 1 }));
                    }
                }

                // BCE value 4 queues ExecutionAll on region 0, erase, and SetAll on region 0;
                // value 3 queues erase and SetAll; value 2 queues SetAll only; value 1 queues
                // erase only; any other value queues none of these.
                int bceJobEnum = Convert.ToInt32(JobBceProcessEnum);

                if (bceJobEnum == 4)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecutionAll, null, new[] { 0 }));
                }

                if (bceJobEnum == 4 || bceJobEnum == 3 || bceJobEnum == 1)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.MemoryErase, EraseOperation, null));
                }
                
                if (bceJobEnum == 4 || bceJobEnum == 3 || bceJobEnum == 2)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecutionSetAll, null, new[] { 0 }));
                }

                // Region 0 steps: job 0 queues erase-verify and then program, job 1 queues only
                // the program step, and any other job value queues nothing for the region even
                // though JobOperation is VerifyOnly.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch (jobIntVal)
                    {
                        // Program
                        case 0:
                            // In the program job, erase-verify comes before programming for the same
                            // region.
                            retVal.Enqueue(new DriverOperation(DriverOperationType.MemoryEraseVerify, null, new[] { 0 }));
                            retVal.Enqueue(new DriverOperation(DriverOperationType.MemoryProgram, null, new[] { 0 }));
                            break;
                        // Verify
                        case 1:
                            // In the verify job the MemoryProgram step type is still the one
                            // queued for this region.
                            retVal.Enqueue(new DriverOperation(DriverOperationType.MemoryProgram, null, new[] { 0 }));
                            break;
                        default:
                            break;
                    }

                }

                // Same rule for the OTP region as for region 0 above; its steps come after all
                // region 0 steps.
                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    switch (jobIntVal)
                    {
                        // Program
                        case 0:
                            retVal.Enqueue(new DriverOperation(DriverOperationType.MemoryEraseVerify, null, new[] { 1 }));
                            retVal.Enqueue(new DriverOperation(DriverOperationType.MemoryProgram, null, new[] { 1 }));
                            break;
                        // Verify
                        case 1:
                            retVal.Enqueue(new DriverOperation(DriverOperationType.MemoryProgram, null, new[] { 1 }));
                            break;
                        default:
                            break;
                    }

                }

            }



            // A separate if, not an else: any other flow type gets only the post-region steps
            // below.
            if (type == ExecutionFlowType.Parallel)
            {
                // Parallel flow does not set a program or verify mode on Parameters.
                Parameters.JobOperation = JobOperation.JobUndefined;

                retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecution, PreRegionOperations[0], null));   // Id Check
                retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecution, PreRegionOperations[4], null));   // Read Status Register

                // Unlike the Single flow, which just skips region steps when enabledRegions is
                // null, Parallel requires at least one region and throws otherwise.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // One step carries the whole enabledRegions array rather than one step per
                    // region.
                    retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecutionSetDesignated, null, enabledRegions));
                }
                else
                    throw new ViperExceptions.ViperException(ErrorCodes.AlgoUnknownError, "ConstructOperationQueue has been called without a region enabled.");
            }


            // Queued in list order, so the status register step runs first and the sector
            // protection step runs last.
            foreach (IRun op in PostRegionOperations)
            {
                // In the Single flow only non-null entries marked Enabled are queued; in the
                // Parallel flow the Enabled flag is not checked and every entry is queued.
                if ((op != null && op.Enabled) || type == ExecutionFlowType.Parallel)
                {
                    retVal.Enqueue(new DriverOperation(DriverOperationType.OperationExecution, op, null));
                }
            }

            return retVal;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Records the OTP flag from the current ranges before the operation lists are
            // validated.
            StoreCurrentImageSizes(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Recomputes OtpFileFlag from scratch on each call; a null list throws in the foreach
        /// loop.
        /// </summary>
        public void StoreCurrentImageSizes(IList<MemoryRange> currentRange)
        {
            // Reset first so a range removed since the last call no longer sets the flag.
            OtpFileFlag = 0x00;

            foreach (var memoryRange in currentRange)
            {
                // OTP region sets the OTP region bit
                if (memoryRange.MemoryRegionIndex == 1)
                {
                    // A bitwise OR, so repeated OTP ranges leave the flag unchanged: ranges for
                    // regions 0, 1 and 1 give 0x01, only region 0 gives 0x00, and an empty list
                    // gives 0x00.
                    OtpFileFlag |= 0x01;   // Store Array Flag
                }
            }

            // Logged as two hex digits, for example " OTP Array Flag = 0x01".
            Logger.Info(" OTP Array Flag = 0x{0:X2}", OtpFileFlag);
        }
    }
}
