/*
 * Programs, verifies or reads the one-byte status register, using the configured StatusReg and the
 * bit mask in _parms.StatusRegisterMask. The write sends StatusReg unchanged, while the verify
 * masks the byte it reads before comparing it with the unmasked StatusReg. Validate rejects any
 * StatusReg with a bit outside the mask, which keeps that comparison passable. A passed verify and
 * ReadDevice both store into the first element of _parms.StatusRegisterAfterProgramming, the
 * counterpart of the before value recorded by AlgoMt35ReadStatusRegister.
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
    /// Implements the status register
    /// </summary>
    [Serializable]
    public class AlgoMt35StatusRegister : IRun, IOperation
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
        /// Gets a value indicating whether this instance is optional.
        /// </summary>
        /// <value><c>true</c> if optional; otherwise, <c>false</c>.</value>
        public bool Optional => true;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name => "Device Register Setup";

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
        /// Gets or sets a value indicating whether this <see cref="AlgoMt35StatusRegister" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the status reg.
        /// </summary>
        /// <value>The status reg.</value>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.HexByte)]
        public byte StatusReg { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoMt35StatusRegister(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            // 0x00 sets no bits, so the default passes Validate whatever the mask is.
            StatusReg = 0x00;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public void Run()
        {
            // Other job operations do nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:
                    var command = new SQspiCommandParameters("Write Status Register1", Mt35Cmd.WRITE_STATUS_REGISTER, (uint)Mt35Cmd.CommandBusWidth.X1, 0,
                        (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                    // Writes the single configured byte to address 0 with the status register
                    // write command.
                    var resStatReg = _api.WriteCmdFifoData(command, 0, new[] { StatusReg }, true, true);
                    // A write failure throws before any readback, leaving the after value in the
                    // settings unchanged.
                    if (resStatReg.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverProgramError, $" Failed to write Status Register - Status:0x{resStatReg.ResponseValue:X8} - {resStatReg.ResponseString}  ");
                    }

                    VerifyStatusRegister();
                    break;

                case JobOperation.VerifyOnly:
                    VerifyStatusRegister();
                    break;

                case JobOperation.ReadDevice:
                    // Reuses the command variable declared in the ProgramVerify case; all switch
                    // sections share one scope in C#, so the name is available here and is
                    // assigned before use.
                    command = new SQspiCommandParameters("Read Status Register", Mt35Cmd.READ_STATUS_REGISTER, (uint)Mt35Cmd.CommandBusWidth.X1, 0x00,
                                                    (uint)Mt35Cmd.CommandBusWidth.X1, 0x00, 0x00, 0x00, 0x00);   // end-before-data contains sequential dummy read

                    var response = _api.ReadDataFifo(command, 0x00, 0x01, 0x01, out byte[] data);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDeviceError, "Failed to Read Status Register - " + response.ResponseString);
                    }

                    Logger.Info($"Read - Status Register: {data[0]:X2}");
                    // StatusReg takes the raw, unmasked byte, and the same raw byte is stored as
                    // the after value in the settings.
                    StatusReg = data[0];
                    _parms.StatusRegisterAfterProgramming[0] = StatusReg;
                    break;
            }
        }

        /// <summary>
        /// Verifies the status registry.
        /// </summary>
        /// <exception cref="ViperExceptions.ViperException"></exception>
        private void VerifyStatusRegister()
        {
            // Verify Status Register
            var command = new SQspiCommandParameters("Read Status Register", Mt35Cmd.READ_STATUS_REGISTER, (uint)Mt35Cmd.CommandBusWidth.X1, 0x00,
                                                    (uint)Mt35Cmd.CommandBusWidth.X1, 0x00, 0x00, 0x00, 0x00);   // end-before-data contains sequential dummy read

            var response = _api.ReadDataFifo(command, 0x00, 0x01, 0x01, out byte[] data);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, "Failed to Read Status Register - " + response.ResponseString);
            }

            // Bits outside StatusRegisterMask are dropped before the compare. Example: with a mask
            // of 0x7C, StatusReg 0x1C and a read of 0x9F, readVal is 0x1C and the verify passes.
            var readVal = (byte) (data[0] & _parms.StatusRegisterMask);     // apply mask for bits that are used
            // StatusReg is not masked here, so the compare can pass only when StatusReg has no
            // bits outside the mask, which Validate enforces.
            if (StatusReg != readVal)
            {
                throw new ViperException(ErrorCodes.DriverVerifyError, $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X} - Actual:0x{readVal:X} ");
            }
            // Stores the masked value, unlike the ReadDevice path, which stores the raw byte.
            _parms.StatusRegisterAfterProgramming[0] = readVal;
        }

        /// <summary>
        /// Validates the specified errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>true</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // An OR with the mask leaves it unchanged only when StatusReg sets no bit outside it.
            // Example: with mask 0x7C, StatusReg 0x80 gives 0xFC, not 0x7C, so an error is added,
            // while StatusReg 0x1C passes.
            var errorFlag = false;

            // Check if reserved bits are being used and name valid bits in the error message
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(DriverValidationError.Errors.InvalidSetting, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                errorFlag = true;
            }
            // True means an error was added to the collection.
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
