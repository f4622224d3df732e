/*
 * Covers the rules the jobs depend on: lock-bit list parsing, how JobBceProcessEnum shapes the
 * queue, masked ID comparison, OTP lock handling, password mode and erase stopping on a locked
 * sector. Each test builds a fresh algorithm or simulated chip through Host, and the queue checks
 * reuse JobTests.Queue and JobTests.PostSteps.
 */
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoLorririaMT35X;
using AlgoLorririaMT35X.Example;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mt35X.Tests
{
    /// <summary> The rules, branches and error paths the jobs rest on. </summary>
    public class RuleTests
    {
        /// <summary>
        /// Every bad list must produce exactly one error, and the list itself is passed as the
        /// assert message so a failure shows which case broke.
        /// </summary>
        [Fact]
        public void LockBitListIsRefusedUnlessAscendingAndInRange()
        {
            (string list, string message)[] refused =
            {
                ("5,3", "Lock bit region indexes must be defined in ascending order"),
                ("3-8,6-9", "Lock bit region ranges must be defined in ascending order"),
                ("256", "Lock bit region index cannot be higher than highest lock bit region index. lock bit region index: 256 highest lock bit region index 255"),
                ("250-256", "Lock bit region index cannot be higher than highest lock bit region index. lock bit range: 250-256 highest lock bit region index 255"),
                ("9-3", "Lower lock bit region index cannot be higher than upper lock bit region index"),
                ("1-x", "Invalid Character \"x\""),
                ("1--3", "Invalid lock bit region range definition \"1--3\"")
            };
            foreach ((string list, string message) in refused)
            {
                // A fresh algorithm per case keeps errors and regions from one list out of the
                // next.
                AlgoMt35NvLockBits step = Host.Step<AlgoMt35NvLockBits>(Host.Algo());
                step.LockBits = list;
                Collection<DriverValidationError> errors = new Collection<DriverValidationError>();
                Assert.True(step.Validate(errors), list);
                Assert.StartsWith(message, Assert.Single(errors).Message);
            }

            // A null list is accepted and leaves all 256 bytes at 0xFF; "0,1-3" locks sectors 0,
            // 1, 2 and 3, four in total.
            AlgoMt35NvLockBits empty = Host.Step<AlgoMt35NvLockBits>(Host.Algo());
            empty.LockBits = null;
            Assert.False(empty.Validate(new Collection<DriverValidationError>()));
            Assert.All(empty.Regions, b => Assert.Equal(0xFF, b));
            empty.LockBits = "0,1-3";
            Assert.False(empty.Validate(new Collection<DriverValidationError>()));
            Assert.Equal(4, empty.Regions.Count(b => b == 0x00));
        }

        [Fact]
        public void EraseAndRegionStepsFollowJobBceProcessEnum()
        {
            (int bce, string[] steps)[] cases =
            {
                (0, new string[0]),
                (1, new[] { "MemoryErase:AlgoMt35Erase:" }),
                (2, new[] { "OperationExecutionSetAll::0" }),
                (3, new[] { "MemoryErase:AlgoMt35Erase:", "OperationExecutionSetAll::0" })
            };
            // These five checks always open the single-flow program queue whatever the erase
            // setting is.
            string[] checks =
            {
                "OperationExecution:AlgoMt35IdCheck:", "OperationExecution:AlgoMt35ReadStatusRegister:",
                "OperationExecution:AlgoMt35CheckOtpControlByte:", "OperationExecution:AlgoMt35ClearStatusRegister:",
                "OperationExecution:AlgoMt35ClearNvLockBits:"
            };
            foreach ((int bce, string[] steps) in cases)
            {
                AlgoMt35X algo = Host.Algo();
                algo.JobBceProcessEnum = bce;
                // Only region 0 is enabled, so the queue is the checks, the erase steps for this
                // case, one erase-verify and program pair, then the post steps.
                string[] expected = checks.Concat(steps).Concat(new[] { "MemoryEraseVerify::0", "MemoryProgram::0" }).Concat(JobTests.PostSteps).ToArray();
                Assert.Equal(expected, JobTests.Queue(algo, ExecutionFlowType.Single, 0));
            }
        }

        [Fact]
        public void IdCheckComparesUnderTheMaskAfterTheRecoveryBursts()
        {
            // Byte 4 is 0xD1 where 0x41 is expected. Under mask 0x6F both give 0x41, so the ID
            // matches and no recovery bursts are sent.
            SimulatedMt35x masked = new SimulatedMt35x(new byte[] { 0x2C, 0x5B, 0x19, 0x10, 0xD1, 0x00 });
            HostJobRunner runner = Host.Runner(masked);
            Assert.True(runner.Run("program"), runner.Stopped);
            Assert.Equal(0, masked.RecoveryBursts);

            // 0x43 & 0x6F is 0x43, not 0x41, so the ID check fails after six recovery bursts and
            // reports both IDs unmasked.
            SimulatedMt35x other = new SimulatedMt35x(new byte[] { 0x2C, 0x5B, 0x19, 0x10, 0x43, 0x00 });
            runner = Host.Runner(other);
            Assert.False(runner.Run("program"));
            Assert.Equal("Device ID Error -  Expected: 2C 5B 19 10 41 00  -  From Chip: 2C 5B 19 10 43 00  !!! ", runner.Stopped);
            Assert.Equal(6, other.RecoveryBursts);
        }

        [Fact]
        public void LockedOtpPassesThePreCheckWithoutAnImageAndKeepsItsClearedBit()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            Assert.True(Host.Runner(chip, "OtpControlByte=ControlLock").Run("program"));

            // A second ControlLock run with no image passes the OTP pre-check even though the
            // control byte is already cleared.
            HostJobRunner again = Host.Runner(chip, "OtpControlByte=ControlLock");
            Assert.True(again.Run("program"), again.Stopped);

            // Without ControlLock the job expects the control byte at 0xFF, so it fails on the
            // cleared bit.
            HostJobRunner unlock = Host.Runner(chip);
            Assert.False(unlock.Run("program"));
            Assert.Equal(" Failed to Verify OTP Array Control Byte: Expected:0xFF - Actual:0xFE ", unlock.Stopped);
        }

        [Fact]
        public void PasswordUnlocksTheLockBitsOrReportsItsMode()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            string[] password = { "Password=0102030405060708", "ProtectionTypeSelection=PasswordProtectionMode" };
            Assert.True(Host.Runner(chip, password.Append("LockBits=3-17").ToArray()).Run("program"));
            Assert.True(chip.PasswordProtectionMode);

            // The right password unlocks the sectors, so the new list replaces the old one and
            // only sector 20 stays locked.
            HostJobRunner unlocked = Host.Runner(chip, password.Append("LockBits=20").ToArray());
            Assert.True(unlocked.Run("program"), unlocked.Stopped);
            Assert.Equal(new[] { 20 }, Enumerable.Range(0, 256).Where(i => chip.LockBytes[i] == 0x00));
            Assert.Equal("Password is Protected", (string)JObject.Parse(unlocked.Record)["data"]["IsPasswordProtected"]);

            // A wrong password fails to unlock and leaves sector 20 locked.
            HostJobRunner wrong = Host.Runner(chip, "Password=0102030405060709", "ProtectionTypeSelection=PasswordProtectionMode");
            Assert.False(wrong.Run("program"));
            Assert.Equal("The Device is in Password Protection Mode, password unlock command failed to unlock - Global Freeze Bit: 0x00", wrong.Stopped);
            Assert.Equal(0x00, chip.LockBytes[20]);

            // A second run in persistent mode reports the password as disabled instead of
            // protected.
            SimulatedMt35x persistent = new SimulatedMt35x();
            Assert.True(Host.Runner(persistent, "ProtectionTypeSelection=PersistentProtectionMode").Run("program"));
            HostJobRunner disabled = Host.Runner(persistent, "ProtectionTypeSelection=PersistentProtectionMode");
            Assert.True(disabled.Run("program"), disabled.Stopped);
            Assert.Equal("Password is Disabled", (string)JObject.Parse(disabled.Record)["data"]["IsPasswordProtected"]);
        }

        [Fact]
        public void EraseStopsAtTheBatchOfALockedSector()
        {
            SimulatedMt35x chip = new SimulatedMt35x();
            Assert.True(Host.Runner(chip, "LockBits=40").Run("program"));

            // The erase runs in a verify job with JobBceProcessEnum=1 and times out on locked
            // sector 40. Sectors 0-47 other than 40 still end up erased, so the whole batch that
            // holds the locked sector is attempted before the job stops.
            HostJobRunner verify = Host.Runner(chip, "LockBits=40", "JobBceProcessEnum=1");
            Assert.False(verify.Run("verify"));
            Assert.Equal(" Device Erase TimeOut ERROR at address 0x400000 ", verify.Stopped);
            Assert.Equal(Enumerable.Range(0, 48).Where(i => i != 40), Enumerable.Range(0, 256).Where(i => chip.Erased[i]));
        }
    }
}
