/*
 * Programs, verifies or reads the device's 8-bit status register, limited to the bits the shared
 * settings' StatusRegisterMask allows. Validate rejects a configured StatusReg with bits outside
 * the mask. Program writes StatusReg and then verifies. VerifyStatusRegister masks the read value
 * before comparing and stores it in StatusRegisterAfterProgramming[0]. Read copies the unmasked
 * device byte into both StatusReg and that same settings element.
 */
using AlgoApi;
using AlgoBase;
using AlgoFoundation;
using AlgoLorririaMT35X;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;


namespace AlgoLorririaMT35X
{
    /// <summary>
    ///     @brief      This class Program, Verify and Read 8 bit Status Register
    /// </summary>
    [Serializable]
    public class AlgoMt35StatusRegister : IRun, IOperation
    {
        /// <summary>Data logger.</summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;

        // Option needs to be enabled to perform this operation
        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        /// <summary>
        ///     Enabled
        /// </summary>
        public bool Enabled { get; set; }

        public AlgoMt35StatusRegister(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            // With this default, Program writes 0x00 and Verify expects the masked read to be
            // 0x00, unless the sequence sets another value.
            StatusReg = 0;
        }

        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWriteSequenceSetup, Notes = "See Notes for more info... ", DataType = DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.ByteHex)]
        public byte StatusReg { get; set; }

        public void Run()
        {
            SQspiCommandParameters p;
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
                    p = new SQspiCommandParameters("Write Status Register1", (byte)AlgoMt35Commands.WriteStatusRegister, 1, 0, 1, AddressSize.NoAddress, 0, 0, 5, 6, 0xFFFFFFFC);
                    // Sends StatusReg as the only data byte with no address; a failed response
                    // throws before verification.
                    spiApiResponse wstatus = _api.WriteCmdFifoData(p, Convert.ToUInt32(0), new[] { StatusReg }, true, true);
                    if (wstatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverMemoryWriteError, $" Failed to write Status Register - Status:0x{wstatus.ResponseValue:X8} - {wstatus.ResponseString}  ");
                    }
                    VerifyStatusRegister();
                    break;
                case JobOperation.Verify:
                    VerifyStatusRegister();
                    break;
                case JobOperation.Read:
                    p = new SQspiCommandParameters("Read Status Register", (byte)AlgoMt35Commands.ReadStatusRegister, 1, 0, 1, AddressSize.NoAddress, 0, 0, 0);
                    spiApiResponse rstatus = _api.ReadDataFifo(p, 0, sizeof(byte), 1, out byte[] reg);
                    if (rstatus.Fail)
                    {
                        throw new ViperException(ErrorCodes.DriverMemoryReadError, "Failed to Read Status Register - " + rstatus.ResponseString);
                    }
                    Logger.Info($"Read - Status Register: {reg[0]:X2}");
                    // The raw byte is kept unmasked, so after a Read, StatusReg can hold bits
                    // outside the mask, and Validate on this object would then report it.
                    StatusReg = reg[0];
                    _parms.StatusRegisterAfterProgramming[0] = StatusReg;
                    break;
            }
        }
        private void VerifyStatusRegister()
        {
            var rp = new SQspiCommandParameters("Read Status Register", (byte)AlgoMt35Commands.ReadStatusRegister, 1, 0, 1, AddressSize.NoAddress, 0, 0, 0);
            spiApiResponse rstatus = _api.ReadDataFifo(rp, 0, sizeof(byte), 1, out byte[] reg);
            if (rstatus.Fail)
            {
                throw new ViperException(ErrorCodes.DriverMemoryReadError, "Failed to Read Status Register - " + rstatus.ResponseString);
            }
            // Masking drops bits the device reports but the configuration may not set. Example
            // with mask 0x3C: a read of 0x3E becomes 0x3C and matches a configured 0x3C, while a
            // configured 0x3E could never match, which Validate rules out.
            byte registerValue = (byte)(reg[0] & _parms.StatusRegisterMask);
            if (StatusReg != registerValue)
            {
                throw new ViperException(ErrorCodes.DriverVerificationError, $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X} - Actual:0x{registerValue:X} ");
            }
            // Stores the masked value, unlike Read, which stores the raw byte.
            _parms.StatusRegisterAfterProgramming[0] = registerValue;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool test_failed = false;
            // OR with the mask changes the mask only when StatusReg has a bit outside it: with
            // mask 0x3C, 0x1C gives 0x3C and passes, while 0x40 gives 0x7C and fails.
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(DataIO.Viper.DriverInterface.ValidationLevel.ParametersConfigError, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                test_failed = true;
            }
            // True means an error was added to the collection.
            return test_failed;
        }

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
