/*
 * Reads the device's one-byte status register, whatever the JobOperation, and stores the value in
 * the first element of the shared settings' StatusRegisterBeforeProgramming. A failed read throws
 * a ViperException and leaves that element unchanged.
 */
using AlgoApi;
using AlgoBase;
using AlgoLorririaMT35X;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;


namespace AlgoLorririaMT35X
{
    /// <summary>
    ///     @brief      This class READ MT35X Status Register regardless if it is in read or write mode.
    /// </summary>
    [Serializable]
    public class AlgoMt35ReadStatusRegister : IRun, IOperation
    {
        /// <summary>Data logger.</summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04? _api;
        private AlgoMt35AlgorithmSettings? _parms;

        // Option needs to be enabled to perform this operation
        public bool Optional { get { return true; } }
        public string Name { get { return "Read Status Register"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        /// <summary>
        ///     Enabled
        /// </summary>
        public bool Enabled { get; set; }

        public AlgoMt35ReadStatusRegister(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// There is no switch on JobOperation, so the same single-byte read happens in Program,
        /// Verify and Read jobs alike.
        /// </summary>
        public void Run()
        {
            var rp = new SQspiCommandParameters("Read Status Register", (byte)AlgoMt35Commands.ReadStatusRegister, 1, 0, 1, AddressSize.NoAddress, 0, 0);
            spiApiResponse rstatus = _api.ReadDataFifo(rp, 0, sizeof(byte), 1, out byte[] reg);
            if (rstatus.Fail)
            {
                throw new ViperException(ErrorCodes.DriverMemoryReadError, "Failed to Read Status Register - " + rstatus.ResponseString);
            }
            // Only element 0 is written; the array is not created here, so the settings must
            // already provide at least one element.
            _parms.StatusRegisterBeforeProgramming[0] = reg[0];
        }

        /// <summary>
        /// Nothing is configurable, so validation passes by returning false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) => false;

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
