/*
 * Handles the device's 8-byte one-time password register. Run first checks the protection state,
 * then programs, verifies or reads the register according to _parms.JobOperation. It reads the
 * sector protection security register once for each of two lock tests. If either lock bit is
 * clear, it records a message in _parms.PasswordProtected and returns without touching the
 * password. Programming writes Password only when it is not all 0xFF and the device still reads
 * all 0xFF, and it then always verifies by rereading and comparing all eight bytes. Validate
 * checks the length and stores the password in _parms.Ref.Password.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    /// <summary>
    /// The Password Register is an 64-bit one-time-programmable (OTP) that enables the user the ability to write
    /// a 64-bit(8-byte) password to the device if needed.
    /// </summary>
    [Serializable]
    public class AlgoMt35Password : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// AlgoMt35 API instance
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// algorithm settings
        /// </summary>
        private AlgoMt35AlgorithmSettings _parms;

        /// <summary>
        /// Default Password
        /// </summary>
        private static readonly byte[] _defaultPassword = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// Used as the help text of the Password setting through the Configurable attribute below;
        /// it has to be a const because attribute arguments must be compile-time constants.
        /// </summary>
        private const string PASS_HELP_TEXT = "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
                                              "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
                                              "If the device is in password protection mode, the correct password must be provided to unlock programming of the Lock Bits.";

        /// <summary>
        /// Gets a value indicating whether this <see cref="AlgoMt35Password" /> is optional.
        /// </summary>
        /// <value><c>true</c> if optional; otherwise, <c>false</c>.</value>
        public bool Optional => true;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name => "Security Settings";

        /// <summary>
        /// Gets a value indicating whether this instance modifies the device.
        /// </summary>
        /// <value><c>true</c> if this instance modifies the device; otherwise, <c>false</c>.</value>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Gets a value indicating whether [run serial].
        /// </summary>
        /// <value><c>true</c> if [run serial]; otherwise, <c>false</c>.</value>
        public bool RunSerial => false;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AlgoMt35Password" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the password register.
        /// </summary>
        /// <value>The password register.</value>
        [Configurable("Password Register [64-0]", ConfigurationAccess.ReadWrite, PASS_HELP_TEXT, ConfigurationPresentation.ShortHexByteArray)]
        public byte[] Password { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoMt35Password(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // Password starts out referring to the static all-0xFF array itself, so its
            // SequenceEqual against _defaultPassword stays true until a caller assigns a different
            // array.
            Password = _defaultPassword;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public void Run()
        {
            // The password lock test runs before the sector lock test, so a register byte with
            // both bits clear, such as 0xF9, is reported as 'Password is Protected'.
            if (PasswordProtectionLockEnabled())
            {
                Logger.Info("Password Protection Lock is enabled on chip - cannot read/write/verify password register");
                // Returning here skips every job operation, so a VerifyOnly run on a
                // password-protected part ends without reading or comparing the password register.
                _parms.PasswordProtected = "Password is Protected";
                return;
            }

            if (SectorProtectionLockEnabled())
            {
                Logger.Info("Sector Protection Lock is enabled on chip - cannot read/write/verify password register");
                // Persistent protection is reported as disabled rather than protected, and again
                // the switch below is skipped.
                _parms.PasswordProtected = "Password is Disabled";
                return;
            }

            // Operations other than the three cases below do nothing further once both lock checks
            // have passed.
            switch (_parms.JobOperation)
            {
                // The write happens only when both conditions hold: the configured password is not
                // all 0xFF, and the device register still reads all 0xFF. Example: Password 11..88
                // against a blank part is written; the same Password against a part already
                // holding 11..88 skips the write and only verifies.
                case JobOperation.ProgramVerify:

                    // verify if passwords has been programmed 
                    if (!Password.SequenceEqual(_defaultPassword) &&
                        ReadPasswordRegister().SequenceEqual(_defaultPassword))
                    {
                        Logger.Info("Writing user password");
                        
                        // The opcode is given as the literal 0x28 rather than through Mt35Cmd, and
                        // all eight Password bytes go out as one payload addressed at 0x00.
                        var command = new SQspiCommandParameters("Write Password", 0x28, (uint)Mt35Cmd.CommandBusWidth.X1, 0,
                                                            (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        var response = _api.WriteCmdFifoData(command, 0x00, Password, true, true);
                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.DriverProgramError, $"Failed to write Password Register :0x{response.ResponseValue:X8} - {response.ResponseString}");
                        }
                    }
                    // Verify runs whether or not a write happened, so a device holding a different
                    // password, or a default Password against a programmed part, fails here with
                    // DriverVerifyError.
                    VerifyPasswordRegister();
                    break;

                case JobOperation.VerifyOnly:
                    VerifyPasswordRegister();
                    break;

                case JobOperation.ReadDevice:
                    // Password is replaced by the array read from the device, so after a read job
                    // the setting reflects the device contents.
                    Password = ReadPasswordRegister();
                    // The 'not written' message needs both the stored read and a second, fresh
                    // read to be all 0xFF; any other byte in either read gives 'Password is
                    // written'.
                    if (Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                    {
                        Logger.Info($"Password has not been written");
                    }
                    else
                    {
                        Logger.Info($"Password is written");
                    }
                    break;
            }
        }

        /// <summary>
        /// Verify the Password Register value
        /// </summary>
        private void VerifyPasswordRegister()
        {
            var data = ReadPasswordRegister();

            // All eight bytes must match in order; SequenceEqual also returns false when the array
            // read back has a different length from Password.
            if (!Password.SequenceEqual(data))
            {
                // Only the expected bytes go into the message; the value read from the device is
                // not included.
                throw new ViperException(ErrorCodes.DriverVerifyError, string.Format("Verify Password Register - Bit:[64-0] - " +
                                             _api.CreateStringFromBuffer("Expected: 0x", Password)));
            }
        }

        /// <summary>
        /// Read the Password Register
        /// </summary>
        /// <returns></returns>
        private byte[] ReadPasswordRegister()
        {
            var command = new SQspiCommandParameters("Read Password Register", Mt35Cmd.READ_PASSWORD, (uint)Mt35Cmd.CommandBusWidth.X1, 0,
                                                 (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0);         // end-before-data contains sequential dummy read

            // Reads PASSWORD_BYTE_COUNT bytes starting at address 0x00; both the ProgramVerify
            // blank check and VerifyPasswordRegister compare against the array returned here.
            var response = _api.ReadDataFifo(command, 0x00, 0x01, AlgoMt35Const.PASSWORD_BYTE_COUNT, out byte[] data);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, $"Read Password Register Error - !!! Unable to read register: {response.ResponseValue}");
            }
            return data;
        }

        /// <summary>
        /// Check if Password Protection Security Mode is enabled
        /// </summary>
        /// <returns></returns>
        private bool PasswordProtectionLockEnabled()
        {
            // Reads one byte of the same register that AlgoMt35SectorProtectionRegister writes;
            // SectorProtectionLockEnabled repeats this read rather than sharing the result.
            var command = new SQspiCommandParameters("Read Sector Protection Security Register", Mt35Cmd.READ_SECTOR_PROTECTION, (uint)Mt35Cmd.CommandBusWidth.X1, 0x01,
                                                    (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0);                // end-before-data contains sequential dummy read

            var response = _api.ReadDataFifo(command, 0x00, 0x01, 0x01, out byte[] readByte);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, $"Read Security Settings Register Error - !!! Unable to read register: {response.ResponseValue}");
            }
            // An OR with 0xFB sets every bit except bit 2, so the result equals 0xFB only when bit
            // 2 of the register is 0. Example: 0xFB gives true, while 0xFF or 0xFD gives 0xFF and
            // false.
            return (readByte[0] | 0xFB) == 0xFB;
        }

        /// <summary>
        /// Check if Sector Protection Lock is enabled
        /// </summary>
        /// <returns></returns>
        private bool SectorProtectionLockEnabled()
        {
            var command = new SQspiCommandParameters("Read Sector Protection Security Register", Mt35Cmd.READ_SECTOR_PROTECTION, (uint)Mt35Cmd.CommandBusWidth.X1, 0x01,
                                                    (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0);                // end-before-data contains sequential dummy read
            var response = _api.ReadDataFifo(command, 0x00, 0x01, 0x01, out byte[] readByte);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, $"Read Security Settings Register Error - !!! Unable to read register: {response.ResponseValue}");
            }
            // The same test applied to bit 1: 0xFD gives true, while 0xFB or 0xFF gives 0xFF and
            // false.
            return (readByte[0] | 0xFD) == 0xFD;
        }

        /// <summary>
        /// Validates the specified errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>true</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns true when it adds an error and false when the setting is usable. Example: a
            // 6-byte Password adds one InvalidSetting error that names length 6, and returns true.
            if (Password.Length != AlgoMt35Const.PASSWORD_BYTE_COUNT)
            {
                errors.Add(new DriverValidationError(DriverValidationError.Errors.InvalidSetting, $"Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {Password.Length}"));
                return true;
            }
            // Reached only with exactly PASSWORD_BYTE_COUNT bytes; the settings receive the same
            // array reference as Password.
            _parms.Ref.Password = Password;
            return false;
        }

        /// <summary>
        /// Tests the specified errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>true</returns>
        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat) => null;

        /// <summary>
        /// Puts the data.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat) => null;

        /// <summary>
        /// Gets the specified MSG.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns></returns>
        public string Get(string msg) => null;

        /// <summary>
        /// Puts the specified command.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <returns></returns>
        public string Put(string cmd) => null;
    }
}
