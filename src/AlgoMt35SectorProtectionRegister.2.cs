/*
 * Programs, verifies or reads the one-byte sector protection security register, choosing the
 * action from the shared settings' JobOperation. Program sends the selected ProtectionType value
 * followed by a fixed 0xFF byte and then calls VerifyAspRegister. VerifyAspRegister reads one byte
 * back, throws on a mismatch and stores the verified value in the settings'
 * SectorProtSecRegAfterProgramming. Verify runs only that check, and Read logs the device value
 * without storing it.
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
    ///     @brief      This class Program, Verify and Read Sector Protection Security Register
    /// </summary>
    [Serializable]
    public class AlgoMt35SectorProtectionRegister : IRun, IOperation
    {
        /// <summary>Data logger.</summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;
        /// <summary>
        /// Opcodes from the shared command set, used by every read and write in this class.
        /// </summary>
        private byte _readCommand = (byte)AlgoMt35Commands.ReadSectorProtectionLockSecurityRegister;
        private byte _writeCommand = (byte)AlgoMt35Commands.WriteSectorProtectionLockSecurityRegister;

        // Option needs to be enabled to perform this operation
        public bool Optional { get { return true; } }
        public string Name { get { return "Security Settings"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        /// <summary>
        ///     Enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Each value is the exact byte Program writes. 0xFD clears bit 1 and 0xFB clears bit 2,
        /// the same bits the password operation tests before it touches its register.
        /// </summary>
        public enum ProtectionType
        {
            [Description("0xFF: No Lock Selected (Default)")]
            DefaultPersistentProtection = 0xFF,
            [Description("0xFD: Select Persistent Protection Lock (OTP)")]
            PersistentProtectionMode = 0xFD,
            [Description("0xFB: Select Password Protection Lock (OTP)")]
            PasswordProtectionMode = 0xFB,
        };

        public AlgoMt35SectorProtectionRegister(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // Defaults to 0xFF, so a sequence that leaves the setting alone writes 0xFF and
            // expects it back.
            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;
        }

        [Configurable("Sector Protection Security Register", ConfigurationAccess.ReadWriteSequenceSetup, Notes = "See Notes for more info... ")]
        public ProtectionType ProtectionTypeSelection { get; set; }

        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    var wp = new SQspiCommandParameters("Write Sector Protection Security Register", _writeCommand, 1, 0, 1, AddressSize.NoAddress, 0, 0, 5, 6, 0xFFFFFFFE);
                    // Two data bytes go out, the selected value and then a constant 0xFF; only the
                    // first byte is read back and checked.
                    spiApiResponse wstatus = _api.WriteCmdFifoData(wp, 0, new[] { (byte)ProtectionTypeSelection, (byte)0xFF }, true, true);
                    if (wstatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverMemoryWriteError, "Failed to Write Sector Protection Security Register - " + wstatus.ResponseString);
                    }
                    // Reading back right after the write makes a value the device did not accept
                    // fail this same run.
                    VerifyAspRegister();
                    break;
                case JobOperation.Verify:
                    VerifyAspRegister();
                    break;
                case JobOperation.Read:
                    var rp = new SQspiCommandParameters("Read Sector Protection Security Register", _readCommand, 1, 0, 1, AddressSize.NoAddress);
                    // Read mode only logs the byte; neither the settings nor
                    // ProtectionTypeSelection are updated.
                    spiApiResponse rstatus = _api.ReadDataFifo(rp, 0, sizeof(byte), 1, out byte[] resp);
                    if (rstatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverMemoryReadError, "Failed to Read Sector Protection Security Register - " + rstatus.ResponseString);
                    }
                    Logger.Info($"Read - Sector Protection Security Register (Protection Type Mode): {resp[0]:X2}");
                    break;
            }
        }
        private void VerifyAspRegister()
        {
            var rp = new SQspiCommandParameters("Read Sector Protection Security Register", _readCommand, 1, 0, 1, AddressSize.NoAddress);
            spiApiResponse rstatus = _api.ReadDataFifo(rp, 0, sizeof(byte), 1, out byte[] resp);
            if (rstatus.Fail)
            {
                throw new ViperException(ErrorCodes.DriverMemoryReadError, "Failed to Read Sector Protection Security Register - " + rstatus.ResponseString);
            }
            // The comparison is exact: selecting 0xFD on a device that reads 0xF9 fails, even
            // though bit 1 is clear in both.
            if ((byte)ProtectionTypeSelection != resp[0])
            {
                throw new ViperException(ErrorCodes.DriverVerificationError, $"Verify Protection Type, Sector Protection Security Register - Bit:[7-0] - Expected:0x{(int)ProtectionTypeSelection:X} - Actual:0x{resp[0]:X}");
            }
            Logger.Info($"Sector Protection Security Register: {resp[0]:X2}");
            // Set only after the comparison succeeds.
            _parms.SectorProtSecRegAfterProgramming = resp[0];
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
