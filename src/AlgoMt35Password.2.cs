/*
 * Programs, verifies or reads the 8-byte password register, but first reads the sector protection
 * security register twice to decide whether that register may be touched. If bit 2 of it is clear
 * the run records "Password is Protected"; otherwise, if bit 1 is clear, it records "Password is
 * Disabled". In both cases it returns without further device access. Otherwise Program writes
 * Password only when it differs from the all-0xFF default and the device still holds that default,
 * and then verifies. Verify only compares, Read replaces Password with the device contents, and
 * Validate checks the length and hands the password to the shared settings.
 */
using AlgoApi;
using AlgoBase;
using AlgoFoundation;
using AlgoLorririaMT35X;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;


namespace AlgoLorririaMT35X
{
    /// <summary>
    ///     @brief      This class Program, Verify and Read Password Register
    ///     @par
    ///                 The password register is OTP, attempts to reprogram or erase the register will fail.
    ///                 If the password register of the device has already been programmed, the correct password must be provided for verification. 
    ///                 If the device is in password protection mode, the correct password must be provided to unlock programming of the Lock Bits.
    /// </summary>
    [Serializable]
    public class AlgoMt35Password : IRun, IOperation
    {
        /// <summary>Data logger.</summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by the constructor; the settings supply the job type and receive the protection
        /// status text and the validated password.
        /// </summary>
        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;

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
        /// Must hold exactly 8 bytes, which Validate enforces; this array is what Program writes
        /// and what Verify compares against.
        /// </summary>
        [Configurable("Password Register [64-0]", ConfigurationAccess.ReadWriteSequenceSetup, Notes =
            "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
            "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
            "If the device is in password protection mode, the correct password must be provided to unlock programming of the Lock Bits.",
            DataType = ConfigurationPresentation.ByteArrayHex)]
        public byte[] Password { get; set; }
        
        private const string PASS_HELP_TEXT =
            "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
            "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
            "If the device is in password protection mode, the correct password must be provided to unlock programming of the Lock Bits.";

        // Default Password
        private static readonly byte[] _defaultPassword = new byte[8] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        public AlgoMt35Password(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // Starts equal to the default, so Program skips the write unless a different password
            // is configured.
            Password = _defaultPassword;
        }

        public void Run()
        {
            // The password check runs first, so a register value with both bits clear, such as
            // 0xF9, is reported as protected rather than disabled.
            if (PasswordProtectionLockEnabled())
            {
                Logger.Info("Password Protection Lock is enabled on chip - cannot read/write/verify password register");
                _parms.PasswordProtected = "Password is Protected";
                return;
            }

            if (SectorProtectionLockEnabled())
            {
                Logger.Info("Sector Protection Lock is enabled on chip - cannot read/write/verify password register");
                _parms.PasswordProtected = "Password is Disabled";
                return;
            }

            // Reached only when neither lock bit is clear; JobOperation values other than the
            // three cases do nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    //Overwrite if password is not default password and current password on device is default(not written)
                    if (!Password.SequenceEqual(_defaultPassword) &&
                        ReadPasswordRegister().SequenceEqual(_defaultPassword))
                    {
                        // Example: a configured password of eight 0x11 bytes on a device reading
                        // eight 0xFF bytes is written here. If the device returns anything other
                        // than all 0xFF, the write is skipped and the verify below decides the
                        // outcome.
                        byte[] inputData = Password;
                        Logger.Info("Writing user password to device");
                        var wp = new SQspiCommandParameters("Write Password", (byte)AlgoMt35Commands.WritePasswordRegister, 1, 0, 1, AddressSize.NoAddress, 0, 0, 5, 6, 0xFFFFFFFE);
                        // Sends the whole Password array with no address; a failed response throws
                        // before verification.
                        spiApiResponse wstatus = _api.WriteCmdFifoData(wp, Convert.ToUInt32(0), inputData, true, true);

                        if (wstatus.Fail)
                        {
                            throw new ViperException(ErrorCodes.DriverMemoryWriteError, $"Failed to write Password Register :0x{wstatus.ResponseValue:X8} - {wstatus.ResponseString}");
                        }
                    }

                    // Runs whether or not the write happened, so a device already holding a
                    // different password makes Program fail with a verification error.
                    VerifyPasswordRegister();
                    break;
                case JobOperation.Verify:
                    VerifyPasswordRegister();
                    break;
                case JobOperation.Read:
                    // Read mode overwrites the configured Password with the device contents.
                    var resp = ReadPasswordRegister();
                    Password = resp;
                    // The second condition reads the register from the device again; "not been
                    // written" is logged only when both the stored copy and that second read are
                    // all 0xFF.
                    if (Password.SequenceEqual(_defaultPassword) &&
                        ReadPasswordRegister().SequenceEqual(_defaultPassword))
                    {
                        Logger.Info("Password has not been written");
                    }
                    else
                    {
                        Logger.Info("Password is written");
                    }
                    break;
            }
        }

        /// <summary>
        /// Compares Password with the device contents element by element, so a length difference
        /// also fails; the exception text shows only the expected bytes.
        /// </summary>
        private void VerifyPasswordRegister()
        {
            var resp = ReadPasswordRegister();
            Logger.Info("Password read from device");
            if (!Password.SequenceEqual(resp))
            {
                throw new ViperException(ErrorCodes.DriverVerificationError, $"Verify Password Register - Bit:[64-0] - " + _api.CreateStringFromBuffer("Expected: 0x", Password));
            }
        }

        /// <summary>
        /// Reads 8 bytes with no address and returns them to Program, Verify and Read; a failed
        /// response throws instead of returning.
        /// </summary>
        private byte[] ReadPasswordRegister()
        {
            var rp = new SQspiCommandParameters("Read Password Register", (byte)AlgoMt35Commands.ReadPasswordRegister, 1, 0, 1, AddressSize.NoAddress, 0, 0);
            spiApiResponse rstatus = _api.ReadDataFifo(rp, 0, sizeof(byte), 8, out byte[] resp);
            if (rstatus.Fail)
            {
                throw new ViperException(ErrorCodes.DriverMemoryReadError, $"Read Password Register Error - !!! Unable to read register: {rstatus.ResponseValue}");
            }
            return resp;
        }

        /// <summary>
        /// True when bit 2 of the sector protection security register is clear: OR with 0xFB sets
        /// every other bit, so 0xFB gives 0xFB (true) and 0xFF gives 0xFF (false).
        /// </summary>
        private bool PasswordProtectionLockEnabled()
        {
            var rp = new SQspiCommandParameters("Read Sector Protection Security Register", (byte)AlgoMt35Commands.ReadSectorProtectionLockSecurityRegister, 1, 1, 1, AddressSize.NoAddress);
            spiApiResponse rstatus = _api.ReadDataFifo(rp, 0, sizeof(byte), 1, out byte[] resp);
            if (rstatus.Fail)
            {
                throw new ViperException(ErrorCodes.DriverMemoryReadError, $"Read Security Settings Register Error - !!! Unable to read register: {rstatus.ResponseValue}");
            }
            return ((resp[0] | 0xFB) == 0xFB);
        }

        /// <summary>
        /// Same one-byte read as above, but tests bit 1: 0xFD | 0xFD is 0xFD (true), while 0xFF |
        /// 0xFD is 0xFF (false).
        /// </summary>
        private bool SectorProtectionLockEnabled()
        {
            var rp = new SQspiCommandParameters("Read Sector Protection Security Register", (byte)AlgoMt35Commands.ReadSectorProtectionLockSecurityRegister, 1, 1, 1, AddressSize.NoAddress);
            spiApiResponse rstatus = _api.ReadDataFifo(rp, 0, sizeof(byte), 1, out byte[] resp);
            if (rstatus.Fail)
            {
                throw new ViperException(ErrorCodes.DriverMemoryReadError, $"Read Security Settings Register Error - !!! Unable to read register: {rstatus.ResponseValue}");
            }
            return ((resp[0] | 0xFD) == 0xFD);
        }

        /// <summary>
        /// Returns true when a problem is found. A 6-byte password, for example, adds a
        /// ParametersConfigError and returns before the settings are touched; an 8-byte password is
        /// stored in the settings' Ref.Password.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(DataIO.Viper.DriverInterface.ValidationLevel.ParametersConfigError,
                    $"Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {Password.Length}"));
                return true;
            }
            _parms.Ref.Password = Password;
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
