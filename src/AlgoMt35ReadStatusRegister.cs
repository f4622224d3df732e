/*
 * Reads the one-byte status register once per run, whatever the job operation, and stores it in
 * the first element of _parms.StatusRegisterBeforeProgramming. Nothing is written to the device.
 * The class has no configurable values, so Validate and Test never report errors, and a failed
 * read throws a ViperException with ReadDeviceError.
 */
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    /// <summary>
    /// This class is used to Read the Status Register
    /// </summary>
    [Serializable]
    public class AlgoMt35ReadStatusRegister : IRun, IOperation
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
        public string Name => "Read Status Register";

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
        /// Gets or sets a value indicating whether this <see cref="AlgoMt35ReadStatusRegister" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoMt35ReadStatusRegister(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // No register setting is initialised here; apart from the injected api and settings,
            // Enabled is the only state.
            Enabled = true;
        }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        public void Run()
        {
            // There is no JobOperation check, so the same read runs for ProgramVerify, VerifyOnly,
            // ReadDevice and any other value.
            var command = new SQspiCommandParameters("Read Status Register", Mt35Cmd.READ_STATUS_REGISTER, (uint)Mt35Cmd.CommandBusWidth.X1, 0, 
                                                 (uint)Mt35Cmd.CommandBusWidth.X1, 0, 0, 0);

            // Requests one byte from address 0, the same shape as the other one-byte register
            // reads in these classes.
            var response = _api.ReadDataFifo(command, 0, 1, 1, out byte[] readByte);
            // On failure the before value in the settings keeps whatever it held previously.
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDeviceError, "Failed to Read Status Register - " + response.ResponseString);
            }

            // Writes into an array owned by the settings, which must already exist with at least
            // one element or this line throws. AlgoMt35StatusRegister fills the matching slot of
            // StatusRegisterAfterProgramming.
            _parms.StatusRegisterBeforeProgramming[0] = readByte[0];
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
