/*
 * Runs the MT35X algorithm end to end against a simulated chip: building the job from settings,
 * validating it, laying out its operation queue, and running program, verify and read jobs. Most
 * tests get a configured algorithm or job runner from Host, run a named job, and then check the
 * simulated chip, the step properties, the JSON record or the Stopped text. A chip object is
 * reused across runners when a later job has to see what an earlier job wrote. Queue and PostSteps
 * are shared with RuleTests so both files check queues in the same string form.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using AlgoLorririaMT35X;
using AlgoLorririaMT35X.Example;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;
using ViperExceptions;
using Xunit;

namespace Mt35X.Tests
{
    /// <summary> One test a job of the algorithm. </summary>
    public class JobTests
    {
        /// <summary>
        /// Subclass whose only purpose is to reach the protected CalculateDriverId, so the expected
        /// DriverId is computed rather than hard-coded.
        /// </summary>
        private class Probe : AlgoMt35X
        {
            public long Id(int deviceId, int version, int algoTypeVersion, int algoFlavor)
            {
                return CalculateDriverId(deviceId, version, algoTypeVersion, algoFlavor);
            }
        }

        /// <summary>
        /// Flattens the operation queue into "Type:OperationClass:regions" strings that compare in
        /// order. A null Operation leaves the middle empty and null Regions leaves the tail empty,
        /// so a program step on region 0 reads "MemoryProgram::0".
        /// </summary>
        internal static string[] Queue(AlgoMt35X algo, ExecutionFlowType flow, params int[] regions)
        {
            return algo.ConstructOperationQueue(flow, regions)
                       .Select(o => $"{o.Type}:{o.Operation?.GetType().Name}:{(o.Regions == null ? "" : string.Join(",", o.Regions))}")
                       .ToArray();
        }

        /// <summary>
        /// The six post-region steps, in the order they must close every queue; tests that disable
        /// a step filter it out of this list.
        /// </summary>
        internal static readonly string[] PostSteps =
        {
            "OperationExecution:AlgoMt35StatusRegister:", "OperationExecution:AlgoMt35ConfigRegister:",
            "OperationExecution:AlgoMt35OtpControlByte:", "OperationExecution:AlgoMt35NvLockBits:",
            "OperationExecution:AlgoMt35Password:", "OperationExecution:AlgoMt35SectorProtectionRegister:"
        };

        [Fact]
        public void DescribesThePart()
        {
            Probe algo = new Probe();

            Assert.Equal("Micron MT35X support", algo.Name);
            Assert.Equal(0x4F09, algo.DeviceId);
            Assert.Equal(new byte[] { 0x2C, 0x5B, 0x19, 0x10, 0x41, 0x00 }, algo.ChipId);
            Assert.Equal(0x6F, algo.ChipIdMask[4]);
            // Expected value comes from the same calculation, with device id 0x4F09, version 1,
            // algorithm type version 1 and flavor 0.
            Assert.Equal(algo.Id(0x4F09, 1, 1, 0), algo.DriverId);
            Assert.Contains("This device has 256 sectors, indexed 0 - 255", algo.FootNotes);
        }

        [Fact]
        public void InitSetsUpTheJob()
        {
            AlgoMt35X algo = Host.Algo();

            Assert.Equal(new[] { 110122, 210122, 310122 }, algo.AdapterIds);
            Assert.Equal(new[] { "MT35XU256ABA1G12-0AUT" }, algo.PartNames);
            Assert.Equal(new[] { "Flash", "OTP" }, algo.MemoryRegions.Select(r => r.Name));
            // Pre-region checks must run in this exact order; queue tests depend on the same
            // order.
            Assert.Equal(new[] { typeof(AlgoMt35IdCheck), typeof(AlgoMt35CheckOtpControlByte), typeof(AlgoMt35ClearStatusRegister),
                                 typeof(AlgoMt35ClearNvLockBits), typeof(AlgoMt35ReadStatusRegister) },
                         algo.PreRegionOperations.Select(o => o.GetType()));
            Type[] post = { typeof(AlgoMt35StatusRegister), typeof(AlgoMt35ConfigRegister), typeof(AlgoMt35OtpControlByte),
                            typeof(AlgoMt35NvLockBits), typeof(AlgoMt35Password), typeof(AlgoMt35SectorProtectionRegister) };
            Assert.Equal(post, algo.PostRegionOperations.Select(o => o.GetType()));
            Assert.IsType<AlgoMt35Erase>(algo.EraseOperation);

            // Booting in DDR8 mode swaps only the config register step, at index 1, for its DDR8
            // variant; the other five post steps are unchanged.
            post[1] = typeof(AlgoMt35ConfigRegisterBootDdr8Mode);
            Assert.Equal(post, Host.Algo(bootInDdr8Mode: true).PostRegionOperations.Select(o => o.GetType()));
        }

        [Fact]
        public void ValidateChecksSettingsAndImages()
        {
            // The spaces in the list show that blanks around commas are accepted.
            HostJobRunner runner = Host.Runner("LockBits=13, 22-27");
            runner.OtpImage = Host.OtpImage();
            Assert.True(runner.Run("program"), runner.Stopped);
            Assert.Equal(0x01, runner.Algo.OtpFileFlag);
            // One byte per sector, 256 in all: 0x00 marks a locked sector and 0xFF an unlocked
            // one, so 7 locked plus 249 unlocked accounts for every byte.
            byte[] regions = Host.Step<AlgoMt35NvLockBits>(runner.Algo).Regions;
            Assert.Equal(256, regions.Length);
            Assert.Equal(new[] { 13, 22, 23, 24, 25, 26, 27 }, Enumerable.Range(0, 256).Where(i => regions[i] == 0x00));
            Assert.Equal(249, regions.Count(b => b == 0xFF));

            // With no OTP image the flag drops back to 0, so it follows the image on each run and
            // does not persist.
            runner.OtpImage = null;
            Assert.True(runner.Run("verify"), runner.Stopped);
            Assert.Equal(0x00, runner.Algo.OtpFileFlag);

            (string[] settings, string message)[] refused =
            {
                (new[] { "Password=01020304050607" }, "Invalid Password Register definition length"),
                (new[] { "StatusReg=0x03" }, "Invalid value in Status Register - Value:0x03 - Usable bit Mask:0xFC"),
                (new[] { "BootInDdr8Mode=true", "ConfReg1DummycycleConfig=0x20" }, "Invalid value in Dummy Cycle Configuration - Value:0x20")
            };
            // Each bad setting must fail a program run with exactly one error. Only the start of
            // the message is compared, because the text may go on after the quoted part.
            foreach ((string[] settings, string message) in refused)
            {
                HostJobRunner bad = Host.Runner(settings);
                Assert.False(bad.Run("program"));
                Assert.StartsWith(message, Assert.Single(bad.Errors).Message);
            }
        }

        [Fact]
        public void BuildsTheOperationQueue()
        {
            AlgoMt35X algo = Host.Algo();
            // Value 4 adds the all-region set and erase steps before the per-region erase-verify
            // and program pairs, which alternate region 0 and then region 1.
            algo.JobBceProcessEnum = 4;
            string[] program =
            {
                "OperationExecution:AlgoMt35IdCheck:", "OperationExecution:AlgoMt35ReadStatusRegister:",
                "OperationExecution:AlgoMt35CheckOtpControlByte:", "OperationExecution:AlgoMt35ClearStatusRegister:",
                "OperationExecution:AlgoMt35ClearNvLockBits:", "OperationExecutionSetAll::1",
                "OperationExecutionAll::0", "MemoryErase:AlgoMt35Erase:", "OperationExecutionSetAll::0",
                "MemoryEraseVerify::0", "MemoryProgram::0", "MemoryEraseVerify::1", "MemoryProgram::1"
            };
            Assert.Equal(program.Concat(PostSteps), Queue(algo, ExecutionFlowType.Single, 0, 1));
            // Building the queue also sets the job operation, here ProgramVerify.
            Assert.Equal(JobOperation.ProgramVerify, algo.Parameters.JobOperation);

            algo = Host.Algo();
            // A verify-only job keeps the ID check and status read but drops the OTP check, the
            // clears and the erase; disabling the lock-bit step also removes it from the post
            // steps.
            algo.JobProcessEnum = 1;
            Host.Step<AlgoMt35NvLockBits>(algo).Enabled = false;
            string[] verify = { "OperationExecution:AlgoMt35IdCheck:", "OperationExecution:AlgoMt35ReadStatusRegister:", "MemoryProgram::0", "MemoryProgram::1" };
            Assert.Equal(verify.Concat(PostSteps.Where(s => !s.Contains("NvLockBits"))), Queue(algo, ExecutionFlowType.Single, 0, 1));
            Assert.Equal(JobOperation.VerifyOnly, algo.Parameters.JobOperation);

            // Parallel flow replaces the per-region steps with one designated-set step for the
            // listed region and leaves the job operation undefined. With no region at all it
            // throws.
            string[] parallel = { "OperationExecution:AlgoMt35IdCheck:", "OperationExecution:AlgoMt35ReadStatusRegister:", "OperationExecutionSetDesignated::1" };
            Assert.Equal(parallel.Concat(PostSteps), Queue(algo, ExecutionFlowType.Parallel, 1));
            Assert.Equal(JobOperation.JobUndefined, algo.Parameters.JobOperation);
            ViperException e = Assert.Throws<ViperException>(() => Queue(algo, ExecutionFlowType.Parallel));
            Assert.Equal("ConstructOperationQueue has been called without a region enabled.", e.Message);
        }

        [Fact]
        public void ProgramsADevice()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            // JobBceProcessEnum=1 adds a full erase, so all 256 sectors end up erased.
            HostJobRunner runner = Host.Runner(chip, "JobBceProcessEnum=1", "LockBits=3-17", "StatusReg=0x1C",
                                               "ConfReg7WrapConfiguration=Wrap64Byte", "OtpControlByte=ControlLock",
                                               "Password=0102030405060708", "ProtectionTypeSelection=PersistentProtectionMode");
            runner.OtpImage = Host.OtpImage();

            Assert.True(runner.Run("program"), runner.Stopped);
            Assert.True(chip.FourByteMode);
            Assert.Equal(new byte[] { 0xFF, 0x1F, 0xFF, 0xFF, 0xFF, 0xFE, 0xFF, 0xFF }, chip.VolatileConfig);
            Assert.Equal(256, chip.Erased.Count(e => e));
            Assert.Equal(Host.OtpImage(), chip.Otp.Take(64));
            Assert.Equal(0x1C, chip.Status);
            Assert.Equal(new byte[] { 0xFF, 0x1F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE }, chip.NvConfig);
            Assert.Equal(0xFE, chip.Otp[64]);
            // The range 3-17 covers 15 sectors, so Range(3, 15) lists exactly the locked ones.
            Assert.Equal(Enumerable.Range(3, 15), Enumerable.Range(0, 256).Where(i => chip.LockBytes[i] == 0x00));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, chip.Password);
            Assert.Equal(0xFFFD, chip.SectorProtection);

            // A second runner on the same chip with DDR8 boot writes dummy cycles 0x0A into
            // NvConfig byte 1, where the first run left 0x1F.
            HostJobRunner bootDdr8 = Host.Runner(chip, "BootInDdr8Mode=true", "ConfReg1DummycycleConfig=0x0A", "ConfReg7WrapConfiguration=Wrap64Byte",
                                                 "LockBits=3-17", "StatusReg=0x1C", "OtpControlByte=ControlLock", "Password=0102030405060708",
                                                 "ProtectionTypeSelection=PersistentProtectionMode");
            Assert.True(bootDdr8.Run("program"), bootDdr8.Stopped);
            Assert.Equal(new byte[] { 0xFF, 0x0A, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE }, chip.NvConfig);
        }

        [Fact]
        public void VerifiesADeviceAndWritesNothing()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            string[] settings = { "LockBits=3-17", "StatusReg=0x1C", "ConfReg3ProgOutputStrength=Strength25Ohm" };
            // The chip is programmed first so the verify runs below compare against real state.
            Assert.True(Host.Runner(chip, settings).Run("program"));

            HostJobRunner same = Host.Runner(chip, settings);
            Assert.True(same.Run("verify"), same.Stopped);

            // These settings differ in both status and lock bits, but the run stops at the status
            // register mismatch. The Stopped text ends with a space.
            HostJobRunner other = Host.Runner(chip, "LockBits=3-16", "StatusReg=0x0C");
            Assert.False(other.Run("verify"));
            Assert.Equal("Status Register - Bit:[7-0] - Expected:0xC - Actual:0x1C ", other.Stopped);
            // Verify must write nothing: status stays 0x1C and sector 17 stays locked even though
            // this list ends at 16.
            Assert.Equal(0x1C, chip.Status);
            Assert.Equal(0x00, chip.LockBytes[17]);
        }

        [Fact]
        public void ReadsAMasterDevice()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            HostJobRunner master = Host.Runner(chip, "StatusReg=0x1C", "ConfReg1DummycycleConfig=0x0A", "Password=0102030405060708", "LockBits=3-17");
            master.OtpImage = Host.OtpImage();
            Assert.True(master.Run("program"), master.Stopped);

            // A read job given no settings fills each step property from the chip, which the
            // following asserts check against what the master run wrote.
            HostJobRunner read = Host.Runner(chip);
            string log = Host.Console(() => Assert.True(read.Run("read"), read.Stopped));

            Assert.Equal(0x1C, Host.Step<AlgoMt35StatusRegister>(read.Algo).StatusReg);
            Assert.Equal(0x0A, Host.Step<AlgoMt35ConfigRegister>(read.Algo).ConfReg1DummycycleConfig);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, Host.Step<AlgoMt35Password>(read.Algo).Password);
            Assert.Equal(Host.OtpImage(), read.OtpRead);
            // Region 1 is OTP. With a slice size of 32, one read fills the 32-byte page with the
            // first 32 bytes of the programmed image.
            IProduceData reader = ((MemoryRegionV4)read.Algo.MemoryRegions[1]).Operations.OfType<IProduceData>().Single();
            reader.SliceSize = 32;
            byte[] page = new byte[32];
            reader.Read(new MultiSlice(page));
            Assert.Equal(Host.OtpImage().Take(32), page);
            Assert.Contains("Read - OTP Array Control Byte: FF", log);
            // Carriage returns are removed so the multi-line match works with either line ending.
            Assert.Contains("Lock Bits 0 - 2 == FF - NOT Protected\nLock Bits 3 - 17 == 00 - Protected\nLock Bits 18 - 255 == FF - NOT Protected", log.Replace("\r", ""));
            Assert.Contains("Read - Sector Protection Security Register (Protection Type Mode): FF", log);
        }

        [Fact]
        public void ProgramsVerifiesAndGuardsTheOtpPage()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            byte[] image = Host.OtpImage();
            HostJobRunner runner = Host.Runner(chip);
            runner.OtpImage = image;
            Assert.True(runner.Run("program"), runner.Stopped);
            Assert.Equal(image, chip.Otp.Take(64));
            Assert.True(runner.Run("verify"), runner.Stopped);

            // A second program run fails the OTP blank check because the page was already written.
            Assert.False(runner.Run("program"));
            Assert.Equal("OTP Memory BlankCheck - See Log for OTP data", runner.Stopped);

            // Setting bit 0 in every byte makes the expected image differ from the chip, so verify
            // fails.
            runner.OtpImage = image.Select(b => (byte)(b | 0x01)).ToArray();
            Assert.False(runner.Run("verify"));
            Assert.Equal("OTP Memory - Check Log for more info.", runner.Stopped);

            // ControlLock with no image programs only the control byte; a later run that brings an
            // image is refused because the control byte now reads FE.
            HostJobRunner locked = Host.Runner(chip, "OtpControlByte=ControlLock");
            Assert.True(locked.Run("program"), locked.Stopped);
            locked.OtpImage = image;
            Assert.False(locked.Run("program"));
            Assert.Equal("The OTP Array is already protected - Programming enabled OTP Array: 01 - OTP Control Byte: FE", locked.Stopped);
        }

        [Fact]
        public void ReportsTheDeviceAndClearsTheValues()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            HostJobRunner runner = Host.Runner(chip, "LockBits=0-2", "StatusReg=0x1C");
            Assert.True(runner.Run("program"), runner.Stopped);

            // The job record is JSON, and the device values sit under "data" as hex strings
            // separated by spaces.
            JToken data = JObject.Parse(runner.Record)["data"];
            Assert.Equal("2C 5B 19 10 41 00", (string)data["JedecId"]);
            // UniqueId is formatted with a trailing space after each byte, so the expected string
            // is built the same way.
            Assert.Equal(string.Concat(chip.UniqueId.Select(b => $"{b:X2} ")), (string)data["UniqueId"]);
            Assert.Equal("00", (string)data["PreStatus"]);
            Assert.Equal("1C", (string)data["PostStatus"]);
            Assert.Equal("FF 1F 00 FF 00 FF FF FF", (string)data["PreConfig"]);
            Assert.Equal("FF 1F 00 FF 00 FF FF FF", (string)data["PostConfig"]);
            Assert.Equal("FF", (string)data["PreOtp"]);
            Assert.Equal("FF", (string)data["PostOtp"]);
            Assert.Equal("FF", (string)data["PreSecProtReg"]);
            Assert.Equal("FF", (string)data["PostSecProtReg"]);
            Assert.Equal("Password is NOT Protected", (string)data["IsPasswordProtected"]);
            Assert.Equal("Lock Bits 0 - 2 == 00 - Protected, Lock Bits 3 - 255 == FF - NOT Protected", (string)data["NvLockBitsState"]);
            Assert.Equal("00000000", (string)data["ProgrammedBytes"]);
            Assert.Equal("None", (string)data["ReadAfterWriteFailures"]);

            // After the run the after-programming values in Parameters are reset: the byte fields
            // to zero and the lock-bit text to "NOT ENABLED".
            AlgoMt35AlgorithmSettings cleared = runner.Algo.Parameters;
            Assert.All(cleared.UniqueId.Concat(cleared.ConfigRegisterAfterProgramming).Concat(cleared.StatusRegisterAfterProgramming), b => Assert.Equal(0, b));
            Assert.Equal(0, cleared.OtpLockAfterProgramming);
            Assert.Equal(0, cleared.SectorProtSecRegAfterProgramming);
            Assert.Equal("NOT ENABLED", cleared.NvLockBitsAfterProgramming);
        }

        [Fact]
        public void ProtectionManagementRegisterSteps()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            AlgoMt35X algo = Host.Algo(chip: chip);
            // Both steps are built directly on the algorithm's FPGA API and Parameters, so they
            // act on the simulated chip without a job runner.
            AlgoMt35ProtectionManagement register = new AlgoMt35ProtectionManagement(algo.FpgaApiV04, algo.Parameters);
            AlgoMt35CheckProtectionManagement check = new AlgoMt35CheckProtectionManagement(algo.FpgaApiV04, algo.Parameters);
            // The check passes here because the register still holds the chip's starting value.
            check.Run();

            register.ProtectManageReg = 0x37;
            Collection<DriverValidationError> errors = new Collection<DriverValidationError>();
            // Validate returns true when it has added an error and false when the value is
            // accepted: 0x37 is refused and 0xDF passes.
            Assert.True(register.Validate(errors));
            Assert.StartsWith("Invalid value in Protection Management Register - Value:0x37", Assert.Single(errors).Message);

            register.ProtectManageReg = 0xDF;
            Assert.False(register.Validate(new Collection<DriverValidationError>()));
            // Run writes the register only when the job operation is ProgramVerify.
            algo.Parameters.JobOperation = JobOperation.ProgramVerify;
            register.Run();
            Assert.Equal(0xDF, chip.ProtectionManagement);

            // Once 0xDF is written, the check refuses to let lock bits be cleared.
            ViperException e = Assert.Throws<ViperException>(check.Run);
            Assert.Equal("Unable to Clear Lock Bits with Bit 0, 1, and/or 5 locked in Protection Management Register - Actual: 0xDF", e.Message);

            register.ProtectManageReg = 0xFF;
            // In VerifyOnly mode Run compares instead of writing and throws on a mismatch.
            algo.Parameters.JobOperation = JobOperation.VerifyOnly;
            e = Assert.Throws<ViperException>(register.Run);
            Assert.Equal("Verify Error: Protection Management Register - Bit:[7-0] - Expected:0x37 - Actual:0x17 ", e.Message);

            // In ReadDevice mode Run copies the chip value back into ProtectManageReg.
            algo.Parameters.JobOperation = JobOperation.ReadDevice;
            register.Run();
            Assert.Equal(0xDF, register.ProtectManageReg);
        }

        [Fact]
        public void StartRunsJobsInTurnOnOneChip()
        {
            int rc = 0;
            // Main runs the listed jobs in turn on one chip and returns 0 when all of them pass.
            string output = Host.Console(() => rc = Program.Main(new[] { "LockBits=3-17", "program", "verify" }));

            Assert.Equal(0, rc);
            Assert.Contains("=== program ===", output);
            Assert.Contains("  MemoryProgram  regions 0", output);
            Assert.Contains("-- Clear Nonvolatile Lock Bits", output);
            // Only the text after the verify header is checked, so the clear step seen in the
            // program section cannot satisfy the negative assert.
            string verify = output.Substring(output.IndexOf("=== verify ===", StringComparison.Ordinal));
            Assert.DoesNotContain("-- Clear Nonvolatile Lock Bits", verify);
            // The verify record still shows sectors 3-17 locked, which proves the chip state
            // carried over from the program job.
            Assert.Contains("\"NvLockBitsState\":\"Lock Bits 0 - 2 == FF - NOT Protected, Lock Bits 3 - 17 == 00 - Protected", verify);
            Assert.Contains("Lock bits             : 0-2=FF 3-17=00 18-255=FF", output);
        }
    }
}
