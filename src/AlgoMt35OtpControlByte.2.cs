/*
 * Programs, verifies or reads the single OTP array control byte at address 64, choosing the action
 * from the shared settings' JobOperation. Program writes the configured OtpControlByte with the
 * program opcode and then calls VerifyByte. VerifyByte reads the byte back, throws on a mismatch
 * and stores the read value in the settings' OtpLockAfterProgramming. Verify runs only that check,
 * and Read only logs the device's byte. A failed driver response ends the operation with a
 * ViperException.
 */
using AlgoApi;
using AlgoBase;
using AlgoFoundation;
using AlgoLorririaMT35X;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    /// <summary>
    ///     @brief      This class Program, Verify and Read OTP Array Lock Register Control Byte
    ///     @par
    ///                 With Byte 64 you can lock the whole array (through Control byte 64) and/ or each page (array partition).
    ///                 Once the array lock is selected, the OTP Array can be locked permanently.
    /// </summary>
    [Serializable]
    public class AlgoMt35OtpControlByte : IRun, IOperation
    {
        /// <summary>Data logger.</summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by the constructor and used by every step of Run; the settings object carries the
        /// job type in and the verified byte out.
        /// </summary>
        private IAlgoFpgaV04? _api;
        private AlgoMt35AlgorithmSettings? _parms;

        /// <summary>
        /// Passed as the command byte of the SPI command parameters; both opcodes target the same
        /// byte address.
        /// </summary>
        private const byte ProgramOtpArrayCommand = 0x42;
        private const byte ReadOtpArrayCommand = 0x4B;
        private const uint OtpArrayLockAddress = 64;

        //Option need to be enabled to perform this operation
        public bool Optional { get { return true; } }

        /// <summary> Name </summary>
        public string Name { get { return "OTP Array Lock"; } }

        public bool ModifiesDevice { get { return true; } }
        
        public bool RunSerial { get { return false; } }

        /// <summary>
        ///     Enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Each value is the raw byte written and expected back, because the enum is cast straight
        /// to byte: ControlUnlock programs 0xFF and ControlLock programs 0xFE.
        /// </summary>
        public enum ProtectionType
        {
            [Description("0xFF: No Lock Selected (Default)")]
            ControlUnlock = 0xFF,
            [Description("0xFE: Lock Selected (OTP)")]
            ControlLock = 0xFE,
        };

        public AlgoMt35OtpControlByte(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            OtpControlByte = ProtectionType.ControlUnlock;
        }

        [Configurable("OTP Array Control Byte (Byte 64)", ConfigurationAccess.ReadWriteSequenceSetup, Notes = "See Notes for more info... ")]
        public ProtectionType OtpControlByte { get; set; }

        public void Run()
        {
            // A JobOperation other than Program, Verify or Read matches no case, so nothing is
            // done.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    var wp = new SQspiCommandParameters("Program OTP Array Control Byte", ProgramOtpArrayCommand, 1, 1, 1, AddressSize.FourByte, 0, 0, 5, 6, 0xFFFFFFFE);
                    if (_parms.Support4ByteAddressing)
                    {
                        wp = new SQspiCommandParameters("Program OTP Array Control Byte", ProgramOtpArrayCommand, 1, 1, 1, AddressSize.FourByte, 0, 0, 5, 6, 0xFFFFFFFE);
                    }

                    // Sends exactly one data byte, the enum value cast to byte, to address 64; a
                    // failed response throws here, so the read-back never runs after a failed
                    // write.
                    spiApiResponse wstatus = _api.WriteCmdFifoData(wp, OtpArrayLockAddress, new[] { (byte)OtpControlByte}, true, true);
                    if (wstatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverMemoryWriteError, $" Failed to write OTP Array Control Byte - Status: {wstatus.ResponseValue:X}");
                    }
                    // Reading back at once makes a byte that did not take fail this same run with
                    // a verification error.
                    VerifyByte();
                    break;
                case JobOperation.Verify:
                    VerifyByte();
                    break;
                case JobOperation.Read:
                    var rp = new SQspiCommandParameters("Read OTP Array Control Byte", ReadOtpArrayCommand, 1, 1, 1, AddressSize.FourByte, 0, 8);
                    if (_parms.Support4ByteAddressing)
                    {
                        rp = new SQspiCommandParameters("Read OTP Array Control Byte", ReadOtpArrayCommand, 1, 1, 1, AddressSize.FourByte, 0, 8);
                    }

                    // Reads one byte from address 64 and only logs it; the settings are not
                    // updated in Read mode.
                    spiApiResponse rstatus = _api.ReadDataFifo(rp, OtpArrayLockAddress, sizeof(byte), 1, out byte[] resp);
                    if (rstatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverMemoryReadError, "Failed to Read OTP Array Control Byte - " + rstatus.ResponseString);
                    }
                    Logger.Info($"Read - OTP Array Control Byte: {resp[0]:X2}");

                    break;
            }
        }
        private void VerifyByte()
        {
            var rp = new SQspiCommandParameters("Read OTP Array Control Byte", ReadOtpArrayCommand, 1, 1, 1, AddressSize.FourByte, 0, 8);
            if (_parms.Support4ByteAddressing)
            {
                rp = new SQspiCommandParameters("Read OTP Array Control Byte", ReadOtpArrayCommand, 1, 1, 1, AddressSize.FourByte, 0, 8);
            }

            spiApiResponse rstatus = _api.ReadDataFifo(rp, OtpArrayLockAddress, sizeof(byte), 1, out byte[] resp);
            if (rstatus.Fail)
            {
                throw new ViperException(ErrorCodes.DriverMemoryReadError, "Failed to Read OTP Array Control Byte - " + rstatus.ResponseString);
            }
            // Compares the whole byte, so with ControlLock selected the device must return exactly
            // 0xFE, and 0xFF from an unlocked device throws.
            if ((byte)OtpControlByte != resp[0])
            {
                throw new ViperException(ErrorCodes.DriverVerificationError, $" Failed to Verify OTP Array Control Byte: Expected:0x{(byte)OtpControlByte:X2} - Actual:0x{resp[0]:X2} ");
            }
            Logger.Info($"OTP Array Control Byte: {resp[0]:X2}");
            // Reached only after a successful match, so this field holds a verified byte and stays
            // unchanged when verification fails.
            _parms.OtpLockAfterProgramming = resp[0];
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
