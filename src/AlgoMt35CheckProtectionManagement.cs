/*
 * Guards a lock-clearing job by reading the Protection Management Register and refusing to
 * continue unless bits 0, 1 and 5 are all set. Nothing is written to the device. Unlike the other
 * check steps, the register value is not recorded in the shared settings.
 */
using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoDioBase;
using AlgoApi;

namespace AlgoLorririaMT35X
{
    [Serializable]
    public class AlgoMt35CheckProtectionManagement : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;

        public bool Optional
        {
            get { return false; }
        }
        public string Name
        {
            get { return "Check Protection Management Register OTP Bits"; }
        }
        public bool ModifiesDevice
        {
            get { return false; }
        }
        public bool RunSerial
        {
            get { return false; }
        }
        public bool Enabled
        {
            get;
            set;
        }

        public AlgoMt35CheckProtectionManagement(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            // Enabled starts true; the other flags are fixed: required, read-only and not serial.
            Enabled = true;
        }

        public void Run()
        {
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Protection Management Register", Mt35Cmd.READ_PROTECTION_MANAGEMENT_REGISTER, 1, 0, 1, 0, 0, 0);

            spiApiResponse status;

            byte[] data;
            // Requests one byte; any transport failure becomes a Config error carrying the
            // response text.
            status = _api.ReadDataFifo(cmd, 0, 1, 1, out data);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.Config, "Failed to Read Protection Management Register - " + status.ResponseString);
            }

            // Mask 0x23 selects bits 0, 1 and 5, and all three must be 1. Example: 0xFF or 0x23
            // passes, while 0x21 (bit 1 clear) masks to 0x21 and throws OperationNotSupported; the
            // other bits are ignored.
            if ((data[0] & 0x23) != 0x23)
            {
                throw new ViperException(ErrorCodes.OperationNotSupported,
                    $"Unable to Clear Lock Bits with Bit 0, 1, and/or 5 locked in Protection Management Register - Actual: 0x{data[0]:X2}");
            }
        }

        /// <summary>
        /// Validate and Test always return false, and the data and value accessors below return
        /// null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }


        /// <summary> To Get Algorithm specific data from the driver </summary>
        public byte[] GetData(byte[] dat) { return null; }
        /// <summary> To Push Algorithm specific data into the driver </summary>
        public byte[] PutData(byte[] dat) { return null; }
        /// <summary> To Get one or more Algorithm specific value from the driver </summary>
        public string Get(string msg) { return null; }
        /// <summary> To Push one or more Algorithm specific value into the driver </summary>
        public string Put(string cmd) { return null; }

    }

}
