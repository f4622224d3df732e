/*
 * Runs individual steps of an MT35-family serial-flash job through an FPGA command API, and
 * records what each step reads from the device in one shared settings object. Each step class
 * implements IRun; its Run method builds SQspiCommandParameters, sends them with ReadDataFifo or
 * WriteCmdFifoData, and throws a ViperException as soon as a returned status reports Fail. The
 * steps share one AlgoMt35AlgorithmSettings instance: they read job inputs through its Ref object
 * and store "before" and "after" register snapshots in its properties. AlgoMt35ConfigRegister also
 * branches on the settings' JobOperation, so what it writes, checks or reads depends on the
 * current job phase.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    /// <summary>
    /// Shared state passed to every step below; steps store register values they read here, so a
    /// later step or the caller can see what the device held.
    /// </summary>
    public class AlgoMt35AlgorithmSettings : AlgoDioBase.StdSpiAlgorithmSettings
    {
        /// <summary>
        /// Back-reference the steps use to reach job inputs such as OtpFileFlag and Password.
        /// </summary>
        public AlgoMt35X Ref;

        /// <summary>
        /// Not set by the constructor, so it stays null until some other code assigns it.
        /// </summary>
        public byte[] ValueVolatileConfRegister { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays null until some other code assigns it.
        /// </summary>
        public byte[] ChipIdMask { get; set; }

        /// <summary>
        /// Allocated with 8 bytes in the constructor and indexed by configuration-register address
        /// (0 to 7).
        /// </summary>
        public byte[] ConfigRegisterBeforeProgramming { get; set; }

        /// <summary>
        /// Indexed by register address; AlgoMt35ConfigRegister fills indices 0, 1, 3, 5, 6 and 7
        /// after each successful verify, so indices 2 and 4 keep their initial 0.
        /// </summary>
        public byte[] ConfigRegisterAfterProgramming { get; set; }

        /// <summary>
        /// Set by AlgoMt35CheckOtpControlByte to the raw control byte it reads.
        /// </summary>
        public byte OtpLockBeforeProgramming { get; set; }

        public byte OtpLockAfterProgramming { get; set; }


        public string NvLockBitsAfterProgramming { get; set; }

        public string PasswordProtected { get; set; }

        /// <summary>
        /// Set by AlgoMt35ClearNvLockBits to the raw sector protection register byte, read before
        /// it changes anything.
        /// </summary>
        public byte SectorProtSecRegBeforeProgramming { get; set; }

        public byte SectorProtSecRegAfterProgramming { get; set; }

        /// <summary>
        /// Both register arrays must be allocated here with length 8, because
        /// AlgoMt35ConfigRegister writes into ConfigRegisterAfterProgramming by address without
        /// checking the array first.
        /// </summary>
        public AlgoMt35AlgorithmSettings(AlgoMt35X classRef )
        {
            Ref = classRef;

            ConfigRegisterBeforeProgramming = new byte[8];
            ConfigRegisterAfterProgramming = new byte[8];
            OtpLockBeforeProgramming = 0x00;
            OtpLockAfterProgramming = 0x00;
            SectorProtSecRegBeforeProgramming = 0x00;
            SectorProtSecRegAfterProgramming = 0x00;
            NvLockBitsAfterProgramming = "NOT ENABLED";
            PasswordProtected = "Password is NOT Protected";
        }
    }

    #region Algorithms

    /// <summary>
    /// Reads one byte of OTP control data and stops the job if OTP data is due to be written but
    /// bit 0 of that byte is clear.
    /// </summary>
    [Serializable]
    public class AlgoMt35CheckOtpControlByte : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;

        public bool Optional => false;
        public string Name => "Check OTP Array Control Byte";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        #region IDriver
        public bool Enabled { get; set; }

        public AlgoMt35CheckOtpControlByte(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void Run()
        {
            // A nonzero flag means the job has OTP data to program; zero skips the protection
            // check below.
            var otpFileFlag = _parms.Ref.OtpFileFlag;
            SQspiCommandParameters cmdRdOtpControlByte = new SQspiCommandParameters("Read OTP Array Control Byte", Mt35Cmd.READ_OTP_ARRAY_CONTROL_BYTE, 1,
                1, 1, 4, 0, 8);
            var status = _api.ReadDataFifo(cmdRdOtpControlByte, AlgoMt35Const.OTP_ARRAY_CONTROL_BYTE_ADDRESS, 1, 1, out var result);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.AlgoSpiCommandFailed, "Failed to Read OTP Array Control Byte - " + status.ResponseString);
            }

            // Stored before the check, so the value is recorded even when the step then throws.
            _parms.OtpLockBeforeProgramming = result[0];

            // Example: a control byte of 0xFE gives 0; with a nonzero OtpFileFlag that raises the
            // "already protected" error, while 0xFF gives 1 and passes.
            int otpDeviceProtBits = result[0] & 0x01;

            if (otpFileFlag != 0 && otpDeviceProtBits == 0)
            {
                throw new ViperException(ErrorCodes.SpiRegisterVerifyFailed, $"The OTP Array is already protected - Control Byte: {result[0]:X2}");
            }
        }

        /// <summary>
        /// Returns false without reading or adding to errors; the same holds for Validate and Test
        /// in the other step classes.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }

        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }

        #endregion
    }

    /// <summary>
    /// Optionally unlocks the device with the job password when the sector protection register
    /// calls for it, then sends the erase-lock-bits command.
    /// </summary>
    [Serializable]
    public class AlgoMt35ClearNvLockBits : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;

        public bool Optional => true;
        public string Name => "Clear Nonvolatile Lock Bits";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        #region IDriver
        public bool Enabled { get; set; }

        public AlgoMt35ClearNvLockBits(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void Run()
        {
            // One-byte read with no address; the result is recorded and then used to decide
            // whether the password unlock is needed.
            SQspiCommandParameters cmdRdRegister = new SQspiCommandParameters("Read Sector Protection Register", Mt35Cmd.READ_SECTOR_PROTECTION, 1, 0, 1, 0, 0, 0);
            var status = _api.ReadDataFifo(cmdRdRegister, 0, 1, 1, out var result);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.AlgoSpiCommandFailed, "Failed to Read Sector Protection Register - " + status.ResponseString);
            }

            // Captured before the unlock or erase so the pre-job state is kept even if a later
            // command fails.
            _parms.SectorProtSecRegBeforeProgramming = result[0];

            //check if the device is password protected

            if( ( result[0] | 0xFB) == 0xFB )
            {
                // The branch is entered only when bit 2 of the register is 0, because OR-ing with
                // 0xFB sets every other bit: 0x00 | 0xFB == 0xFB enters it, while 0x04 | 0xFB ==
                // 0xFF skips it. The password bytes come from Ref and are sent unchanged as the
                // command's data.
                var password = _parms.Ref.Password;
                SQspiCommandParameters cmdPswdUnlock = new SQspiCommandParameters("Unlock Password Operation", 0x29, 1, 0, 1, 0, 0, 0,
                    0x70, 6, 0xFFFFFF5F, 0x80, 0xFFFFFF89);
                var psStatus = _api.WriteCmdFifoData(cmdPswdUnlock, 0, password);

                if( psStatus.Fail )
                {
                    throw new ViperException(ErrorCodes.SpiCommandFailed, $"Failed to send password unlock command - Status:0x{psStatus.ResponseValue:X8} - {psStatus.ResponseString}");
                }

                //check if we unlocked the device
                cmdRdRegister = new SQspiCommandParameters("Read Global Freeze Bit", 0xA7, 1, 0, 1, 0, 0, 0);
                // Reuses the status and result variables; the sector protection value already
                // saved in the settings is not affected.
                status = _api.ReadDataFifo(cmdRdRegister, 0, 1, 1, out result);

                if (status.Fail)
                {
                    throw new ViperException(ErrorCodes.AlgoSpiCommandFailed, "Failed to Read Global Freeze Bit - " + status.ResponseString);
                }

                // Bit 0 must read as 1 after the unlock; for example, a byte of 0x00 aborts here,
                // while 0x01 lets the erase go ahead.
                if ((result[0] & 0x01) == 0 )
                {
                    throw new ViperException(ErrorCodes.SpiCommandFailed, $"The Device is in Password Protection Mode, password unlock command failed to unlock - Global Freeze Bit: 0x{result[0]:X2}");
                }
            }

            //Step 2 - Clear the NvSPL
            {
                SQspiCommandParameters cmdEraseLockBits = new SQspiCommandParameters("Erase Sector Lock Bits", 0xE4, 1, 0, 0, 0, 0, 0, 5, 6, 0xFC, 0, 0xFF);
                // Runs whether or not the password branch ran, and carries no data bytes.
                status = _api.WriteCmdFifoData(cmdEraseLockBits, 0, new byte[0]);

                if (status.Fail)
                {
                    throw new ViperException(ErrorCodes.SpiCommandFailed, $" Failed to clear Lock Bits - Status: {status.ResponseValue:X}");
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }

        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }

        #endregion
    }

    /// <summary>
    /// Writes a single status register value and reads it back, failing the job unless the whole
    /// byte matches.
    /// </summary>
    [Serializable]
    public class AlgoMt35ClearStatusRegister : IRun
    {
        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;
        private byte _clearValue;

        public bool Optional => true;
        public string Name => "Clear Status Register";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        #region IDriver
        public bool Enabled { get; set; }

        /// <summary>
        /// clearValue defaults to 0, so without an argument the step writes 0x00 and expects 0x00
        /// back.
        /// </summary>
        public AlgoMt35ClearStatusRegister(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parameter, byte clearValue = 0)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;

            _clearValue = clearValue;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void Run()
        {
            SQspiCommandParameters cmdStatusReg = new SQspiCommandParameters("Write Status Register", Mt35Cmd.WRITE_STATUS_REGISTER, 1, 0, 1, 0, 0, 0,
                0x70, 6, 0xFFFFFF5F, 0x80, 0xFFFFFF89);
            // The value is sent as a one-byte data array at address 0.
            var status = _api.WriteCmdFifoData(cmdStatusReg, 0, new[] { _clearValue });

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.SpiCommandFailed, string.Format(" Failed to write Status Register - Status: {0:X}  ", status.ResponseValue));
            }

            //Validate the data

            cmdStatusReg = new SQspiCommandParameters("Read Status Register", Mt35Cmd.READ_STATUS_REGISTER, 1, 0, 1, 0, 0, 0);
            // Read-back happens right after the write, so the check confirms the device kept the
            // value rather than that the command was accepted.
            status = _api.ReadDataFifo(cmdStatusReg, 0, 1, 1, out var result);
            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.SpiCommandFailed, string.Format(" Failed to read Status Register - {0}  ", status.ResponseString));
            }

            // All eight bits are compared; for example, writing 0x00 and reading 0x02 throws with
            // "Expected:0x0 - Actual:0x2".
            if (_clearValue != result[0])
            {
                throw new ViperException(ErrorCodes.SpiCommandFailed, $"Status Register - Bit:[7-0] - Expected:0x{_clearValue:X} - Actual:0x{result[0]:X} ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }

        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }
        #endregion
    }

    /// <summary>
    /// Writes, verifies or dumps six of the device's nonvolatile configuration registers, depending
    /// on the job phase, using the Configurable properties as the desired values.
    /// </summary>
    [Serializable]
    public class AlgoMt35ConfigRegister : IRun
    {
        private AlgoFpgaApiv04 _api;
        private AlgoMt35AlgorithmSettings _parms;

        public bool Optional => true;
        public string Name => "Device Register Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        public bool Enabled { get; set; }

        #region Algorithm Declarations
        /// <summary>
        /// Each member's numeric value is the exact byte written to or expected from its register,
        /// so the enums are cast straight to byte.
        /// </summary>
        public enum SfIoMode
        {
            [Description("0xFF: Extended SPI (Default)")]
            ExtendedSpi = 0xFF,

            [Description("0xDF: Extended SPI without DQS")]
            ExtendedSpIwDqs = 0xDF,

            [Description("0xE7: Octal DDR")]
            OctalDdr = 0xE7,

            [Description("0xC7: Octal DDR without DQS")]
            OctalDdrwDqs = 0xC7
        }

        public enum SfBeyond128MbAddressing
        {
            [Description("0xFF: 3-byte address (Default)")]
            AddressThreeByte = 0xFF,

            [Description("0xFE: 4-byte address")]
            AddressFourByte = 0xFE
        }

        public enum SfProgOutputStrength
        {
            [Description("0xFF: 50ohm (Default)")]
            Strength50Ohm = 0xFF,

            [Description("0xFE: 35ohm")]
            Strength35Ohm = 0xFE,

            [Description("0xFD: 25ohm")]
            Strength25Ohm = 0xFD,

            [Description("0xFC: 18ohm")]
            Strength18Ohm = 0xFC
        }

        public enum SfXipConfiguration
        {
            [Description("0xFF: XIP disabled (Default)")]
            XipDisabled = 0xFF,

            [Description("0xFE: 8IOFR XIP")]
            Xip8Iofr = 0xFE,

            [Description("0xFD: 8OFP XIP")]
            Xip8Ofp = 0xFD,

            [Description("0xF8: FAST READ XIP")]
            XipFastRead = 0xF8
        }

        public enum SfWrapConfiguration
        {
            [Description("0xFF: Continuous (Default)")]
            WrapContinuous = 0xFF,

            [Description("0xFE: 64-byte wrap")]
            Wrap64Byte = 0xFE,

            [Description("0xFD: 32-byte wrap")]
            Wrap32Byte = 0xFD,

            [Description("0xFC: 16-byte wrap")]
            Wrap16Byte = 0xFC
        }

        /// <summary>
        /// The six properties map to register addresses 0, 1, 3, 5, 6 and 7; addresses 2 and 4 are
        /// never written, verified or read by this class.
        /// </summary>
        [Configurable("Address 0 - I/O Mode ", ConfigurationAccess.AlgorithmSetting, "See Notes for more info... ")]
        public SfIoMode ConfReg0IoMode { get; set; }

        [Configurable("Address 1 - Dummy Cycle Configuration ", ConfigurationAccess.AlgorithmSetting, "See Notes for more info... ", ConfigurationPresentation.Array)]
        public byte ConfReg1DummycycleConfig { get; set; }

        [Configurable("Address 3 - Programmable output drive strength ", ConfigurationAccess.AlgorithmSetting, "See Notes for more info... ")]
        public SfProgOutputStrength ConfReg3ProgOutputStrength { get; set; }

        [Configurable("Address 5 - Beyond 128Mb address configuration ", ConfigurationAccess.AlgorithmSetting, "See Notes for more info... ")]
        public SfBeyond128MbAddressing ConfReg5Beyond128Mb { get; set; }

        [Configurable("Address 6 - XIP configuration ", ConfigurationAccess.AlgorithmSetting, "See Notes for more info... ")]
        public SfXipConfiguration ConfReg6XipConfiguration { get; set; }

        [Configurable("Address 7 - Wrap Configuration ", ConfigurationAccess.AlgorithmSetting, "See Notes for more info... ")]
        public SfWrapConfiguration ConfReg7WrapConfiguration { get; set; }
        #endregion
        #region IDriver

        /// <summary>
        /// Defaults mirror the "(Default)" member of each enum, plus 0x1F for the dummy-cycle byte,
        /// so Identify checks against these unless they are configured otherwise.
        /// </summary>
        public AlgoMt35ConfigRegister(AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;

            ConfReg0IoMode = SfIoMode.ExtendedSpi;
            ConfReg1DummycycleConfig = 0x1f;
            ConfReg3ProgOutputStrength = SfProgOutputStrength.Strength50Ohm;
            ConfReg5Beyond128Mb = SfBeyond128MbAddressing.AddressThreeByte;
            ConfReg6XipConfiguration = SfXipConfiguration.XipDisabled;
            ConfReg7WrapConfiguration = SfWrapConfiguration.WrapContinuous;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void Run()
        {
            // Only Lock, Identify and Dump touch the device; every other operation listed returns
            // without sending a command.
            switch (_parms.JobOperation)
            {
                case JobOperation.Lock:

                    // Registers are written one at a time in address order; a failed write throws
                    // at once, so later addresses stay unwritten.
                    WriteNonVolatileRegister(0, (byte)ConfReg0IoMode);
                    WriteNonVolatileRegister(1, (byte)ConfReg1DummycycleConfig);
                    WriteNonVolatileRegister(3, (byte)ConfReg3ProgOutputStrength);
                    WriteNonVolatileRegister(5, (byte)ConfReg5Beyond128Mb);
                    WriteNonVolatileRegister(6, (byte)ConfReg6XipConfiguration);
                    WriteNonVolatileRegister(7, (byte)ConfReg7WrapConfiguration);
                    // Verification runs only after all six writes, and reads each address back
                    // from the device.
                    VerifyNonVolatileConfigurationRegister();

                    break;
                case JobOperation.Prepare:
                    break;
                case JobOperation.Identify:
                    // Compares the device against the configured values without writing, so a
                    // device that was never locked fails unless it already holds them.
                    VerifyNonVolatileConfigurationRegister();
                    break;
                case JobOperation.Verify:
                    break;
                case JobOperation.VerifyClean:
                    break;
                case JobOperation.Runtime:
                    break;
                case JobOperation.Erase:
                    break;
                case JobOperation.Program:
                    break;
                case JobOperation.Dump:
                    // Copies the device's current values into the properties, replacing any
                    // configured settings.
                    ReadNonVolatileConfigurationRegister();
                    break;            
            }
        }

        /// <summary>
        /// Sends one data byte to the given register address, and throws with the address and value
        /// if the status fails.
        /// </summary>
        private void WriteNonVolatileRegister(byte address, byte value)
        {
            SQspiCommandParameters cmdWriteNonVolatileConfigurationRegister = new SQspiCommandParameters("Write NonV-Reg", 0xB1, 1, 1,
                1, 4, 0, 0, 0x70, 6, 0xFFFFFF5F, 0x80, 0xFFFFFF89);

            var cmdStatus =
                _api.WriteCmdFifoData(cmdWriteNonVolatileConfigurationRegister, address, new[] {value});

            if (cmdStatus.Fail)
            {
                throw new ViperException(ErrorCodes.SpiCommandFailed, string.Format("Non-Volatile Register({0}) Write Error - value: 0x{1:X2} ", address, value));
            }
        }

        /// <summary>
        /// Checks each address in turn and stops at the first mismatch, so addresses after it are
        /// not recorded in ConfigRegisterAfterProgramming.
        /// </summary>
        private void VerifyNonVolatileConfigurationRegister()
        {
            VerifyNonVolatileRegister(0, (byte)ConfReg0IoMode);
            VerifyNonVolatileRegister(1, (byte)ConfReg1DummycycleConfig);
            VerifyNonVolatileRegister(3, (byte)ConfReg3ProgOutputStrength);
            VerifyNonVolatileRegister(5, (byte)ConfReg5Beyond128Mb);
            VerifyNonVolatileRegister(6, (byte)ConfReg6XipConfiguration);
            VerifyNonVolatileRegister(7, (byte)ConfReg7WrapConfiguration);
        }

        /// <summary>
        /// Each raw byte is logged and then cast into the property's enum; a cast to an enum in C#
        /// keeps bytes that match no named member, so unknown device values still round-trip.
        /// </summary>
        private void ReadNonVolatileConfigurationRegister()
        {
            ReadNonVolatileRegister(0, out var value);
            Logger.Info($"### Read Non-Volatile Register - Address 0x00 : 0x{value:X2} ");
            ConfReg0IoMode = (SfIoMode)value;

            ReadNonVolatileRegister(1, out value);
            Logger.Info($"### Read Non-Volatile Register - Address 0x01 : 0x{value:X2} ");
            ConfReg1DummycycleConfig = value;

            ReadNonVolatileRegister(3, out value);
            Logger.Info($"### Read Non-Volatile Register - Address 0x03 : 0x{value:X2} ");
            ConfReg3ProgOutputStrength = (SfProgOutputStrength)value;

            ReadNonVolatileRegister(5, out value);
            Logger.Info($"### Read Non-Volatile Register - Address 0x05 : 0x{value:X2} ");
            ConfReg5Beyond128Mb = (SfBeyond128MbAddressing)value;

            ReadNonVolatileRegister(6, out value);
            Logger.Info($"### Read Non-Volatile Register - Address 0x06 : 0x{value:X2} ");
            ConfReg6XipConfiguration = (SfXipConfiguration)value;

            ReadNonVolatileRegister(7, out value);
            Logger.Info($"### Read Non-Volatile Register - Address 0x07 : 0x{value:X2} ");
            ConfReg7WrapConfiguration = (SfWrapConfiguration)value;
        }

        /// <summary>
        /// Reads the register and throws on mismatch; for example, expecting 0xFF at address 5 but
        /// reading 0xFE fails here.
        /// </summary>
        private void VerifyNonVolatileRegister(byte address, byte value)
        {
            ReadNonVolatileRegister(address, out var regValue);

            if (regValue != value)
            {
                throw new ViperException(ErrorCodes.SpiRegisterVerifyFailed, string.Format("Volatile Register({0}) Verify Error - expected value: 0x{1:X2} from device 0x{2:X2}  ", address, value, regValue));
            }
            // Written only after a match, with the register address used as the array index.
            _parms.ConfigRegisterAfterProgramming[address] = (byte)regValue;
        }

        /// <summary>
        /// One-byte read at the given address; a failed status or a result whose length is not
        /// exactly 1 both throw before regValue is set.
        /// </summary>
        private void ReadNonVolatileRegister(byte address, out byte regValue)
        {
            SQspiCommandParameters cmdReadNonVolatileConfigurationRegister = new SQspiCommandParameters("Read NonV-Reg", 0xB5, 1, 1, 1,
                4, 0, 8);

            var status =
                _api.ReadDataFifo(cmdReadNonVolatileConfigurationRegister, address, 1, 1, out var result);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.SpiRegisterReadFailure, "Failed to read volatile register !!! ");
            }

            // Guards the result[0] access below against an empty or longer reply.
            if (result.Length != 1)
            {
                throw new ViperException(ErrorCodes.SpiRegisterReadFailure, string.Format("Volatile Register({0}) setup Error - unexpected value length from device - {1} !!! ", address, result.Length));
            }

            regValue = result[0];
        }


        /// <summary>
        /// Returns false without inspecting errors; GetData, PutData, Get and Put below all return
        /// null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }

        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }

        #endregion
    }

    #endregion
}
