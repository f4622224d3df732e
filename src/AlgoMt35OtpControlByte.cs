/*
 * Programs, verifies or reads the OTP array control byte, choosing the action from
 * _parms.JobOperation each time Run is called. The byte to write comes from OtpControlByte, whose
 * enum values are the raw byte sent: 0xFF for no lock, 0xFE for lock. Programming writes that byte
 * and then rereads it through VerifyByte, and VerifyByte is also all that VerifyOnly does. Only a
 * successful verify records the read value into the shared settings as OtpLockAfterProgramming.
 * ReadDevice reads and logs the byte without changing OtpControlByte or the settings, and any
 * failed transfer ends the job with a ViperException.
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
    /// OTP Array Control Byte (Byte 64) is an 8-bit that controls the Lock of the OTP memory array.
    /// </summary>
    [Serializable]
    public class AlgoMt35OtpControlByte : IRun, IOperation
    {
        /// <summary>
        /// Shared by every instance of the class; Run uses it only for the ReadDevice log line.
        /// </summary>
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
        /// Control Byte value comparison for Lock verification.
        /// </summary>
        public enum ProtectionType
        {
            /// <summary>
            /// 0xFF:  No Lock Selected (Default)
            /// </summary>
            [Description("0xFF: No Lock Selected (Default)")] ControlUnlock = 0xFF,

            /// <summary>
            /// 0xFE:  Lock Selected (OTP)
            /// </summary>
            [Description("0xFE: Lock Selected (OTP)")] ControlLock = 0xFE
        }

        /// <summary>
        /// Gets a value indicating whether this is optional.
        /// </summary>
        /// <value><c>true</c> if optional; otherwise, <c>false</c>.</value>
        public bool Optional => true;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name => "OTP Array Lock";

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
        /// Gets or sets a value indicating whether this <see cref="AlgoMt35OtpControlByte" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the OTP Array Control Byte, 0xFF to Unlock, 0xFE to Lock (OTP)
        /// </summary>
        [Configurable("OTP Array Control Byte (Byte 64)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Default)]
        public ProtectionType OtpControlByte { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoMt35OtpControlByte(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // Defaults to 0xFF, so a job that never sets this property writes, and then expects
            // back, the no-lock value.
            OtpControlByte = ProtectionType.ControlUnlock;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public void Run()
        {
            // Job operations other than the three handled cases fall through the switch, so Run
            // then does not touch the device at all.
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:

                    // 4-Byte or 3-Byte addressing
                    var command = new SQspiCommandParameters("Program OTP Array Control Byte", Mt35Cmd.WRITE_OTP_ARRAY_CONTROL_WORD, 0x01, 0x01,
                                                    (uint)Mt35Cmd.CommandBusWidth.X1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    // The addressing flag is read from the shared settings on every run, and
                    // whichever command is left in place after this check is the one sent below.
                    if (_parms.Support4ByteAddressing)
                    {
                        // 4-Byte addressing
                        command = new SQspiCommandParameters("Program OTP Array Control Byte", Mt35Cmd.WRITE_OTP_ARRAY_CONTROL_WORD, 0x01, 0x01,
                                                    (uint)Mt35Cmd.CommandBusWidth.X1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    }

                    // Program OTP Control Word  //byte offset for 1 byte, 64
                    var response = _api.WriteCmdFifoData(command, AlgoMt35Const.OTP_ARRAY_CONTROL_BYTE_ADDRESS, new[] { (byte)OtpControlByte }, true, true);
                    // A failed write throws before any verify, so OtpLockAfterProgramming keeps
                    // whatever value it held before this run.
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverProgramError, $" Failed to write OTP Array Control Byte - Status: {response.ResponseValue:X}");
                    }

                    // Reading back after the write turns a write the device did not take into a
                    // DriverVerifyError, even when the write call itself reported success.
                    VerifyByte();
                    break;

                // VerifyOnly sends nothing to the device and relies on the byte already stored
                // there matching OtpControlByte.
                case JobOperation.VerifyOnly:
                    VerifyByte();
                    break;

                // ReadDevice only reports the byte; unlike VerifyByte, it copies the value neither
                // into OtpControlByte nor into the settings.
                case JobOperation.ReadDevice:

                    // 4Byte or 3Byte addressing
                    var cmd = new SQspiCommandParameters("Read OTP Array Control Byte", Mt35Cmd.READ_OTP_ARRAY_CONTROL_BYTE, 0x01, 0x01, (uint)Mt35Cmd.CommandBusWidth.X1,
                                                         4, 0x00, 0x08);   // end-before-data contains sequential dummy read

                    if (_parms.Support4ByteAddressing)
                    {
                        cmd = new SQspiCommandParameters("Read OTP Array Control Byte", Mt35Cmd.READ_OTP_ARRAY_CONTROL_BYTE, 0x01, 0x01, (uint)Mt35Cmd.CommandBusWidth.X1,
                                                         4, 0x00, 0x08);   // end-before-data contains sequential dummy read
                    }

                    // Read OTP Control Byte value
                    var csr = _api.ReadDataFifo(cmd, AlgoMt35Const.OTP_ARRAY_CONTROL_BYTE_ADDRESS, 1, 1, out byte[] data);
                    // A read failure here throws before the log line, so no partial value is ever
                    // reported.
                    if (csr.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDeviceError, $"Failed to Read OTP Array Control Byte - {csr.ResponseString}");
                    }

                    // X2 formatting always gives two hex digits; for example, a locked part logs
                    // FE.
                    Logger.Info($"Read - OTP Array Control Byte: {data[0]:X2}");
                    break;
            }
        }

        /// <summary>
        /// Verify the OTP Array Control Byte
        /// </summary>
        private void VerifyByte()
        {
            var command = new SQspiCommandParameters("Read OTP Array Control Byte", Mt35Cmd.READ_OTP_ARRAY_CONTROL_BYTE, 0x01, 0x01, (uint)Mt35Cmd.CommandBusWidth.X1,
                                                     4, 0x00, 0x08);   // end-before-data contains sequential dummy read
            if (_parms.Support4ByteAddressing)
            {
                // 4-Byte addressing
                command = new SQspiCommandParameters("Read OTP Array Control Byte", Mt35Cmd.READ_OTP_ARRAY_CONTROL_BYTE, 0x01, 0x01, (uint)Mt35Cmd.CommandBusWidth.X1,
                                                     4, 0x00, 0x08);   // end-before-data contains sequential dummy read
            }

            // Read OTP Control Byte value
            var response = _api.ReadDataFifo(command, AlgoMt35Const.OTP_ARRAY_CONTROL_BYTE_ADDRESS, 1, 1, out byte[] data);
            // Read failures map to ReadDeviceError, which keeps them distinct from the
            // DriverVerifyError raised for a mismatch below.
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, $"Failed to Read OTP Array Control Byte - {response.ResponseString}");
            }

            // The comparison is exact over all eight bits, with no mask. Example: expecting 0xFE
            // and reading 0xFF throws, and the message shows Expected:0xFE - Actual:0xFF.
            if ((byte)OtpControlByte != data[0])
            {
                throw new ViperException(ErrorCodes.DriverVerifyError, $" Failed to Verify OTP Array Control Byte: Expected:0x{(byte)OtpControlByte:X2} - Actual:0x{data[0]:X2} ");
            }
            // Reached only when the read value equals OtpControlByte, so after a successful verify
            // the settings hold exactly the byte that was requested.
            _parms.OtpLockAfterProgramming = data[0];
        }

        /// <summary>
        /// Validates the specified errors.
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
