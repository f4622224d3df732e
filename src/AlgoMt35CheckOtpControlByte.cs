/*
 * Reads the device's OTP array control byte and stops the job if OTP data is to be programmed but
 * the array is already locked. Run records the raw byte in the shared settings as
 * OtpLockBeforeProgramming, then tests bit 0, where a cleared bit counts as protected. The step
 * only reads, so ModifiesDevice is false.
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
    public class AlgoMt35CheckOtpControlByte : IRun, IOperation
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
            get { return "Check OTP Array Control Byte"; }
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
            get ;
            set ;
        }

        public AlgoMt35CheckOtpControlByte(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
        }

        public void Run()
        {
            // Any nonzero flag turns on the lock test below, as the error text's "Programming
            // enabled OTP Array" reflects; a zero flag skips it.
            byte otpFileFlag = _parms.Ref.OtpFileFlag;
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read OTP Array Control Byte", Mt35Cmd.READ_OTP_ARRAY_CONTROL_BYTE, 1, 1, 1, 4, 0, 8);

            spiApiResponse status;

            byte[] data;
            // Reads one byte at the control-byte address; on failure the device response text is
            // carried in the exception.
            status = _api.ReadDataFifo(cmd, AlgoMt35Const.OTP_ARRAY_CONTROL_BYTE_ADDRESS, 1, 1, out data);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.Config, "Failed to Read OTP Array Control Byte - " + status.ResponseString);
            }

            // Stored before the lock test so the snapshot is kept even when the step then throws.
            _parms.OtpLockBeforeProgramming = data[0];
            int otpDeviceProtBits = data[0] & 0x01;

            // Example: flag 0x01 with control byte 0xFE gives bit 0 = 0, so this throws a Verify
            // error; byte 0xFF, or flag 0x00 with any byte, passes.
            if ((otpFileFlag != 0x00) && otpDeviceProtBits == 0x00)
            {
                throw new ViperException(ErrorCodes.Verify,
                    $"The OTP Array is already protected - Programming enabled OTP Array: {otpFileFlag:X2} - OTP Control Byte: {data[0]:X2}");
            }
        }

        /// <summary>
        /// Validate and Test always return false here, and the data and value accessors below
        /// return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors) {return false;}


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
