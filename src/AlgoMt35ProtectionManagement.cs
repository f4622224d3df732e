/*
 * Programs, verifies or reads the one-byte protection management register. Every run first reads
 * the current value into _parms.ProtectManageRegBeforeProgramming. ProgramVerify writes
 * ProtectManageReg and rereads it, but the comparison covers only the bits in _mask (0x37), so the
 * other bits may differ without failing. A passed verify and a ReadDevice run both store the read
 * byte into _parms.ProtectManageRegAfterProgramming, and ReadDevice also copies it into
 * ProtectManageReg. Validate rejects a configured value unless every bit outside that mask is set.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    /// <summary>
    /// The Protection Management Register is a an 8-bit register that allows management of the sector protetion SS-P bit.
    /// This Protection Management Register can be accessed when the QSPI protection mode is selected (Sector Protection
    /// Register LUTP is set to 0), and the SS_P bit has been set to 1 (default is 1).
    /// Note: This register is an active voltile register, bits 0-1 are read-only, bits 2-5 are programmable.
    /// </summary>
    [Serializable]
    public class AlgoMt35ProtectionManagement : IRun, IOperation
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
        /// Mask for verification.
        /// </summary>
        private byte _mask =    0x37;
                             // 00110111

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
        /// Gets or sets a value indicating whether this <see cref="AlgoMt35ProtectionManagement" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        // '0'==Protects; '1' == Allows programming or erasing the sector
        /// <summary>
        /// Gets or sets the protection management register.
        /// </summary>
        /// <value>The protection management register.</value>
        [Configurable("Protection Management Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.HexByte)]
        public byte ProtectManageReg { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoMt35ProtectionManagement(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            // Enabled by default, with ProtectManageReg preset to 0xFF so every bit is 1 and the
            // default passes Validate.
            Enabled = true;
            // '0'==Protects; '1' == Allows programming or erasing the sector
            ProtectManageReg = 0xFF;    
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public void Run()
        {
            // Initialize saved status register state
            var command = new SQspiCommandParameters("Read Protection Management Register", Mt35Cmd.READ_PROTECTION_MANAGEMENT_REGISTER, (uint)Mt35Cmd.CommandBusWidth.X1, 0, 
                                                (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0,
                                                0x08);
            // This read happens before the switch, so VerifyOnly, ReadDevice and unhandled
            // operations all issue it and record the prior value.
            var response = _api.ReadDataFifo(command, 0x00, 0x01, 0x01, out var dataBuf);

            // A failure here ends the run before any write, so the register is left untouched.
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, "Failed to Read Protection Management Register - " + response.ResponseString);
            }

            // One byte is requested, and only the first element of the buffer is used.
            _parms.ProtectManageRegBeforeProgramming = dataBuf[0];

            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:
                    // Reuses the command variable, because the read command is no longer needed
                    // once the before value has been saved.
                    command = new SQspiCommandParameters("Write Protection Management Register", Mt35Cmd.PROGRAM_PROTECTION_MANAGEMENT_REGISTER, 0x01, 0, 
                                                        (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0, 5, 
                                                        6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                    // Writes the full configured byte, including bits outside _mask; only the
                    // masked bits are checked afterwards.
                    response = _api.WriteCmdFifoData(command, 0x00, new[] { ProtectManageReg }, true, true);

                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverProgramError, $" Failed to write Protection Management Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");
                    }

                    VerifyRegister();
                    break;

                case JobOperation.VerifyOnly:
                    VerifyRegister();
                    break;

                case JobOperation.ReadDevice:
                    // ReadDevice reads again instead of reusing the before value, so the stored
                    // after value comes from a read made at this point in the run.
                    command = new SQspiCommandParameters("Read Protection Management Register", Mt35Cmd.READ_PROTECTION_MANAGEMENT_REGISTER, (uint)Mt35Cmd.CommandBusWidth.X1, 0,
                                                      (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0,
                                                       0x08);
                    response = _api.ReadDataFifo(command, 0x00, 0x01, 0x01, out dataBuf);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDeviceError, "Failed to Read Protection Management Register - " + response.ResponseString);
                    }

                    Logger.Info($"Read - Protection Management Register: {dataBuf[0]:X2}");
                    // Overwrites the configured setting with the raw device value, so after a read
                    // job the setting matches the device.
                    ProtectManageReg = dataBuf[0];
                    _parms.ProtectManageRegAfterProgramming = ProtectManageReg;
                    break;

            }
        }

        /// <summary>
        /// Verify the Protection Management Register
        /// </summary>
        private void VerifyRegister()
        {
            // Verify VolatileConfg.ProtectManageReg register
            var command = new SQspiCommandParameters("Read Protection Management Register", Mt35Cmd.READ_PROTECTION_MANAGEMENT_REGISTER, (uint)Mt35Cmd.CommandBusWidth.X1, 0,
                                                (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0,
                                                0x08);
            // This is a separate read from the one at the start of Run, so the comparison sees the
            // register as it is after the write.
            var response = _api.ReadDataFifo(command, 0x00, 0x01, 0x01, out byte[] dataBuf);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, "Failed to Read Protection Management Register - " + response.ResponseString);
            }

            // Only bits 0, 1, 2, 4 and 5 take part, since 0x37 is 00110111. Example: expected 0xFF
            // and read 0xF7 both mask to 0x37 and pass; a read of 0xFB masks to 0x33 and throws.
            if ((ProtectManageReg & _mask) != (dataBuf[0] & _mask))
            {
                // The message shows the masked values, so Expected and Actual can differ from both
                // the configured byte and the raw register.
                throw new ViperException(ErrorCodes.DriverVerifyError, $"Verify Error: Protection Management Register - Bit:[7-0] - Expected:0x{ProtectManageReg & _mask:X2} - Actual:0x{dataBuf[0] & _mask:X2} ");
            }

            // The raw byte, not the masked one, is stored as the after value.
            _parms.ProtectManageRegAfterProgramming = dataBuf[0];
        }

        /// <summary>
        /// Validates the specified errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>true</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // 0xC8 is the complement of the 0x37 usable mask, so a value passes only when bits 3,
            // 6 and 7 are all set. Example: 0xFF passes; 0x37 gives 0x37 & 0xC8 = 0 and adds an
            // error.
            var errorFlag = false;
            // validation check for setting the Protection Management Register
            if ((ProtectManageReg & 0xC8) != 0xC8)
            {
                errors.Add(new DriverValidationError(DriverValidationError.Errors.InvalidSetting, $"Invalid value in Protection Management Register - Value:0x{ProtectManageReg:X2} - Usable bit Mask:0x37 "));
                errorFlag = true;
            }

            // True means at least one error was added to the collection.
            return errorFlag;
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
