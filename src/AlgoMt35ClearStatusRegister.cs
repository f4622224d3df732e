/*
 * Writes a chosen value into the device status register and reads it back to confirm it. When
 * NumUserPages exceeds 128 × 1024, it first reads the Protection Management Register and refuses
 * to continue if bit 4 is clear. The readback is masked with StatusRegisterMask from the shared
 * settings before the comparison.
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
    public class AlgoMt35ClearStatusRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;
        /// <summary>
        /// The byte written to the status register and expected back after masking; it defaults to
        /// 0 through the constructor.
        /// </summary>
        private byte _clearValue;

        public bool Optional
        {
            get { return false; }
        }
        public string Name
        {
            get { return "Clear Status Register"; }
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

        public AlgoMt35ClearStatusRegister(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parameter, byte clearValue = 0) {
            _api = api;
            _parms = parameter;
            Enabled = true;
            _clearValue = clearValue;
        }

        public void Run()
        {
            SQspiCommandParameters cmd;
            spiApiResponse status;
            byte[] data;
            byte clearData;

            // The threshold is 131072: a count equal to it skips the protection check, while
            // 131073 triggers it.
            if (_parms.NumUserPages > (128 * 1024))
            {
                // check protection management register bit
                SQspiCommandParameters prtMgmntReg = new SQspiCommandParameters("Read Protection Management Register", Mt35Cmd.READ_PROTECTION_MANAGEMENT_REGISTER, 1, 0, 1, 0, 0, 0);

                spiApiResponse protectionManagementStatus;

                byte[] protectionManagementData;
                protectionManagementStatus = _api.ReadDataFifo(prtMgmntReg, 0, 1, 1, out protectionManagementData);

                if (protectionManagementStatus.Fail)
                {
                    throw new ViperException(ErrorCodes.Config, "Failed to Read Protection Management Register - " + protectionManagementStatus.ResponseString);
                }

                // Only bit 4 (0x10) matters here. Example: 0xEF has bit 4 clear and throws; 0x10
                // or 0xFF proceeds to the write.
                if ((protectionManagementData[0] & 0x10) != 0x10)
                {
                    throw new ViperException(ErrorCodes.OperationNotSupported,
                        $"Unable to clear Status Register with Bit 4 locked in Protection Management Register - Actual:0x{protectionManagementData[0]:X2}");
                }
            }

            cmd = new SQspiCommandParameters("Write Status Register1", Mt35Cmd.WRITE_STATUS_REGISTER, 1, 0, 1, 0, 0, 0, 0x05, 0x06, 0xfffffffc, 0x00000000, 0xffffffff);
            // Writes the single clear value; a failure reports both the 32-bit response value and
            // its text.
            status = _api.WriteCmdFifoData(cmd, 0, new byte[] { _clearValue }, true);
            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Status Register - Status:0x{status.ResponseValue:X8} - {status.ResponseString}  ");
            }

            // read back
            cmd = new SQspiCommandParameters("Read Status Register", Mt35Cmd.READ_STATUS_REGISTER, 1, 0, 1, 0, 0, 0, 0);
            // Reads one status byte back to confirm the write took effect.
            status = _api.ReadDataFifo(cmd, 0, 1, 1, out data);
            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.Config, "Failed to Read Status Register - " + status.ResponseString);
            }

            // Bits outside StatusRegisterMask are dropped from the readback only, so a _clearValue
            // with bits outside the mask can never match. Example: with mask 0xFC and clear value
            // 0, a readback of 0x03 masks to 0x00 and passes; a readback of 0x04 masks to 0x04 and
            // throws a Verify error.
            clearData = (byte)(data[0] & _parms.StatusRegisterMask);
            if (_clearValue != clearData)
            {
                throw new ViperException(ErrorCodes.Verify, $"Status Register - Bit:[7-0] - Expected:0x{_clearValue:X} - Actual:0x{clearData:X} ");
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
