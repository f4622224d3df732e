/*
 * Programs, verifies or reads the sector protection security register, which selects between no
 * lock, persistent protection and password protection. The enum value of ProtectionTypeSelection
 * is the raw first byte written and expected back. ProgramVerify sends that byte followed by 0xFF
 * and then verifies, VerifyOnly only verifies, and ReadDevice only logs. A passed verify records
 * the read byte in _parms.SectorProtSecRegAfterProgramming. AlgoMt35Password reads this same
 * register: 0xFD clears bit 1 and 0xFB clears bit 2, the bits its sector and password lock checks
 * test.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    /// <summary>
    /// The Sector Protection Register is a 16-bit register that enables managment of the QSPI sector protection (LUTP) bit.
    /// </summary>
    [Serializable]
    public class AlgoMt35SectorProtectionRegister : IRun, IOperation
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
        /// Protection Selection Type enum, sets prot mode, or No lock
        /// </summary>
        public enum ProtectionType
        {
            /// <summary>
            /// Set LUTP to 1 - No Lock (Default)
            /// </summary>
            [Description("0xFF: No Lock Selected (Default)")] DefaultPersistentProtection = 0xFF,

            /// <summary>
            /// Set LUTP to 1  (OTP) - Protection is not locked
            /// </summary>
            [Description("0xFD: Select Persistent Protection Lock (OTP)")] PersistentProtectionMode = 0xFD,

            /// <summary>
            /// Set LUTP to 0  (OTP) - Protection is locked.
            /// </summary>
            [Description("0xFB: Select Password Protection Lock (OTP)")] PasswordProtectionMode = 0xFB
        }

        /// <summary>
        /// Gets a value indicating whether this instance is optional.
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
        /// Gets or sets a value indicating whether this <see cref="AlgoMt35SectorProtectionRegister" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the protection type selection.
        /// </summary>
        /// <value>The protection type selection.</value>
		[Configurable("Sector Protection Security Register", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Default)]
        public ProtectionType ProtectionTypeSelection { get; set; }

        /// <summary>
        /// Both opcodes are fixed per instance; the read uses the shared Mt35Cmd constant, while
        /// the write uses the literal 0x2C.
        /// </summary>
        private byte _readCommand = Mt35Cmd.READ_SECTOR_PROTECTION;
        private byte _writeCommand = 0x2C;

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoMt35SectorProtectionRegister(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // The default of 0xFF selects no lock, so a job that leaves the setting alone writes
            // 0xFF and expects 0xFF back.
            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public void Run()
        {
            // Other job operations leave the register alone.
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:
                    var command = new SQspiCommandParameters("Write Sector Protection Security Register", _writeCommand, 0x01, 0,
                                                             (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0, 5, 
                                                             6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    // Two bytes go out: the selection byte first, then a fixed 0xFF. Example:
                    // PasswordProtectionMode sends FB FF.
                    var response = _api.WriteCmdFifoData(command, 0, new byte[] { (byte)ProtectionTypeSelection, 0xFF}, true, true);

                    // A write failure throws before the verify, so the after value in the settings
                    // is not updated.
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverProgramError, "Failed to Write Sector Protection Security Register - " + response.ResponseString);
                    }

                    // The verify reads back and compares only the first byte, the one that carries
                    // the selection.
                    VerifyAspRegister();

                    break;

                case JobOperation.VerifyOnly:
                    VerifyAspRegister();
                    break;

                case JobOperation.ReadDevice:
                    // ReadDevice logs the byte only; it updates neither ProtectionTypeSelection
                    // nor the settings.
                    var cmd = new SQspiCommandParameters("Read Sector Protection Security Register", _readCommand, 0x01, 0x00, 
                                                         (uint)Mt35Cmd.CommandBusWidth.X1, 0x00, 0x00, 0x00);   // end-before-data contains sequential dummy read

                    var csr = _api.ReadDataFifo(cmd, 0x00, 0x01, 0x01, out byte[] data);
                    if (csr.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDeviceError, "Failed to Read Sector Protection Security Register - " + csr.ResponseString);
                    }

                    Logger.Info($"Read - Sector Protection Security Register (Protection Type Mode): {data[0]:X2}");
                    break;
            }
        }

        /// <summary>
        /// Verify the Sector Security Register
        /// </summary>
        private void VerifyAspRegister()
        {
            // Verify 
            var command = new SQspiCommandParameters("Read Sector Protection Security Register", _readCommand, 0x01, 0x00, 
                                                     (uint)Mt35Cmd.CommandBusWidth.X1, 0x00, 0x00, 0x00);   // end-before-data contains sequential dummy read

            // Reads one byte from address 0x00, which corresponds to the selection byte of the two
            // written.
            var response = _api.ReadDataFifo(command, 0x00, 0x01, 0x01, out byte[] data);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, "Failed to Read Sector Protection Security Register - " + response.ResponseString);
            }

            // The byte comparison is exact, with no mask. Example: selecting 0xFD and reading 0xF9
            // fails even though bit 1 is clear in both.
            if ((byte)ProtectionTypeSelection != data[0])
            {
                throw new ViperException(ErrorCodes.DriverVerifyError, $"Verify Protection Type, Sector Protection Security Register - Bit:[7-0] - Expected:0x{(byte)ProtectionTypeSelection:X} - Actual:0x{data[0]:X}");
            }

            // Reached only after a match, so the stored value always equals the selection that was
            // written.
            _parms.SectorProtSecRegAfterProgramming = data[0];
        }

        /// <summary>
        /// Validations the specified errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>true</returns>
        public bool Validate(Collection<DriverValidationError> errors) => false;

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
