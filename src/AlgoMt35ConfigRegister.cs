/*
 * Lets the user choose values for the device's non-volatile configuration registers at addresses
 * 0, 1, 3, 5, 6 and 7. Depending on the job operation, Run programs and then verifies them, only
 * verifies them, or reads them back into the same properties. Each enum member's numeric value is
 * the exact byte sent for its register. Run drives private helpers that issue one single-byte read
 * or write per address, and verification records each matching byte in the shared settings'
 * ConfigRegisterAfterProgramming array, indexed by address.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using ViperExceptions;
using AlgoFoundation;
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;

namespace AlgoLorririaMT35X
{
    [Serializable]
    public class AlgoMt35ConfigRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Register 0 choices. The member value is the raw byte written, and each Description
        /// repeats it in hex, so the two must change together.
        /// </summary>
        public enum SfIoMode
        {
            [Description("0xFF: Extended SPI (Default)")]
            ExtendedSpi = 0xFF,
            [Description("0xDF: Extended SPI without DQS")]
            ExtendedSpIwDqs = 0xDF,
            [Description("0xE7: Octal DDR")]
            OctalDdr = 0xE7,
            [Description("0xC7: Octal DDR without DQS")]
            OctalDdrwDqs = 0xC7
        }

        /// <summary>
        /// Register 3 drive-strength choices, stored as the raw register byte like the other enums.
        /// </summary>
        public enum SfProgOutputStrength
        {
            [Description("0xFF: 50ohm (Default)")]
            Strength50Ohm = 0xFF,
            [Description("0xFE: 35ohm")]
            Strength35Ohm = 0xFE,
            [Description("0xFD: 25ohm")]
            Strength25Ohm = 0xFD,
            [Description("0xFC: 18ohm")]
            Strength18Ohm = 0xFC

        }

        /// <summary>
        /// Register 5 address-width choices; 0xFF is marked as the default.
        /// </summary>
        public enum SfBeyond128MbAddressing
        {
            [Description("0xFF: 3-byte address (Default)")]
            AddressThreeByte = 0xFF,
            [Description("0xFE: 4-byte address")]
            AddressFourByte = 0xFE
        }

        /// <summary>
        /// Register 6 choices. The values are not consecutive, and a read byte such as 0xFC still
        /// casts to this type even though no member names it.
        /// </summary>
        public enum SfXipConfiguration
        {
            [Description("0xFF: XIP disabled (Default)")]
            XipDisabled = 0xFF,
            [Description("0xFE: 8IOFR XIP")]
            Xip8Iofr = 0xFE,
            [Description("0xFD: 8OFP XIP")]
            Xip8Ofp = 0xFD,
            [Description("0xF8: FAST READ XIP")]
            XipFastRead = 0xF8
        }

        /// <summary>
        /// Register 7 wrap choices, with byte values running from 0xFF down to 0xFC.
        /// </summary>
        public enum SfWrapConfiguration
        {
            [Description("0xFF: Continuous (Default)")]
            WrapContinuous = 0xFF,
            [Description("0xFE: 64-byte wrap")]
            Wrap64Byte = 0xFE,
            [Description("0xFD: 32-byte wrap")]
            Wrap32Byte = 0xFD,
            [Description("0xFC: 16-byte wrap")]
            Wrap16Byte = 0xFC
        }

        /// <summary>
        /// Typed as the concrete AlgoFpgaApiv04, unlike the IAlgoFpgaV04 interface the other steps
        /// take.
        /// </summary>
        private AlgoApi.AlgoFpgaApiv04 _api;
        private AlgoMt35AlgorithmSettings _parms;

        /// <summary>
        /// Optional and modifies the device, unlike the read-only check steps.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }
        public string Name
        {
            get { return "Device Register Setup"; }
        }
        public bool ModifiesDevice
        {
            get { return true; }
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


        /// <summary>
        /// Each configurable property below maps to the register address named in its label;
        /// addresses 2 and 4 have no property and are not touched by this step.
        /// </summary>
        [Configurable("Address 0 - I/O Mode ", ConfigurationAccess.User, "See Notes for more info... ")]
        public SfIoMode ConfReg0IoMode { get; set; }
        /// <summary>
        /// A plain byte rather than an enum, so any value 0x00–0xFF is accepted and written as is.
        /// </summary>
        [Configurable("Address 1 - Dummy Cycle Configuration ", ConfigurationAccess.User, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte ConfReg1DummycycleConfig { get; set; }
        [Configurable("Address 3 - Programmable output drive strength ", ConfigurationAccess.User, "See Notes for more info... ")]
        public SfProgOutputStrength ConfReg3ProgOutputStrength { get; set; }
        [Configurable("Address 5 - Beyond 128Mb address configuration ", ConfigurationAccess.User, "See Notes for more info... ")]
        public SfBeyond128MbAddressing ConfReg5Beyond128Mb { get; set; }
        [Configurable("Address 6 - XIP configuration ", ConfigurationAccess.User, "See Notes for more info... ")]
        public SfXipConfiguration ConfReg6XipConfiguration { get; set; }
        [Configurable("Address 7 - Wrap Configuration ", ConfigurationAccess.User, "See Notes for more info... ")]
        public SfWrapConfiguration ConfReg7WrapConfiguration { get; set; }


        public AlgoMt35ConfigRegister(AlgoApi.AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // These defaults match the members each enum marks as Default; the 0x1F dummy-cycle
            // byte has no such marking here.
            ConfReg0IoMode = SfIoMode.ExtendedSpi;
            ConfReg1DummycycleConfig = 0x1f;
            ConfReg3ProgOutputStrength = SfProgOutputStrength.Strength50Ohm;
            ConfReg5Beyond128Mb = SfBeyond128MbAddressing.AddressThreeByte;
            ConfReg6XipConfiguration = SfXipConfiguration.XipDisabled;
            ConfReg7WrapConfiguration = SfWrapConfiguration.WrapContinuous;
        }

        public void Run()
        {
            // Program writes and then verifies. Verify only compares the device with these
            // properties. Read only reads the device back into the properties, replacing any
            // user settings. Other operations do nothing.
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:
                    // Writes run in address order and stop at the first failure, which leaves the
                    // earlier registers already changed on the device.
                    WriteNonVolatileRegister(0x0, (byte)ConfReg0IoMode);
                    WriteNonVolatileRegister(0x1, ConfReg1DummycycleConfig);
                    WriteNonVolatileRegister(0x3, (byte)ConfReg3ProgOutputStrength);
                    WriteNonVolatileRegister(0x5, (byte)ConfReg5Beyond128Mb);
                    WriteNonVolatileRegister(0x6, (byte)ConfReg6XipConfiguration);
                    WriteNonVolatileRegister(0x7, (byte)ConfReg7WrapConfiguration);
                    // Verify rereads every register from the device instead of relying on the
                    // write status.
                    VerifyNonVolatileConfigurationRegister();
                    break;
                case JobOperation.VerifyOnly:
                    VerifyNonVolatileConfigurationRegister();
                    break;
                case JobOperation.ReadDevice:
                    ReadNonVolatileConfigurationRegister();
                    break;
            }
        }

        /// <summary>
        /// Sends opcode 0xB1 with the register address and a one-byte payload; a failed status
        /// becomes OperationNotSupported.
        /// </summary>
        private void WriteNonVolatileRegister(byte address, byte value)
        {
            SQspiCommandParameters cmd = new SQspiCommandParameters("Write NonV-Reg", 0xB1, 1, 1, 1, 4, 0, 0
                                                        , 0x70, 0x06, 0xFFFFFF5F, 0x80, 0xFFFFFF89);

            byte[] writeData = new byte[] { value };

            //Issue WriteRegister command to device
            spiApiResponse status = _api.WriteCmdFifoData(cmd, address, writeData);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.OperationNotSupported, $"Non-Volatile Register({address}) Write Error - value: 0x{value:X2} ");
            }
        }

        /// <summary>
        /// Stops at the first mismatch, so ConfigRegisterAfterProgramming then holds only the
        /// addresses verified before it.
        /// </summary>
        private void VerifyNonVolatileConfigurationRegister()
        {
            VerifyNonVolatileRegister(0x0, (byte)ConfReg0IoMode);
            VerifyNonVolatileRegister(0x1, ConfReg1DummycycleConfig);
            VerifyNonVolatileRegister(0x3, (byte)ConfReg3ProgOutputStrength);
            VerifyNonVolatileRegister(0x5, (byte)ConfReg5Beyond128Mb);
            VerifyNonVolatileRegister(0x6, (byte)ConfReg6XipConfiguration);
            VerifyNonVolatileRegister(0x7, (byte)ConfReg7WrapConfiguration);
        }

        /// <summary>
        /// Overwrites the user's properties with the device values and logs each byte. A byte
        /// outside an enum's named members is still cast and stored. This path does not update
        /// ConfigRegisterAfterProgramming.
        /// </summary>
        private void ReadNonVolatileConfigurationRegister()
        {
            byte buf;
            ReadNonVolatileRegister(0x0, out buf);
            Logger.Info($"### Read Non-Volatile Register - Address 0x00 : 0x{buf:X2} ");
            ConfReg0IoMode = (SfIoMode)buf;
            ReadNonVolatileRegister(0x1, out buf);
            Logger.Info($"### Read Non-Volatile Register - Address 0x01 : 0x{buf:X2} ");
            ConfReg1DummycycleConfig = buf;
            ReadNonVolatileRegister(0x3, out buf);
            Logger.Info($"### Read Non-Volatile Register - Address 0x03 : 0x{buf:X2} ");
            ConfReg3ProgOutputStrength = (SfProgOutputStrength)buf;
            ReadNonVolatileRegister(0x5, out buf);
            Logger.Info($"### Read Non-Volatile Register - Address 0x05 : 0x{buf:X2} ");
            ConfReg5Beyond128Mb = (SfBeyond128MbAddressing)buf;
            ReadNonVolatileRegister(0x6, out buf);
            Logger.Info($"### Read Non-Volatile Register - Address 0x06 : 0x{buf:X2} ");
            ConfReg6XipConfiguration = (SfXipConfiguration)buf;
            ReadNonVolatileRegister(0x7, out buf);
            Logger.Info($"### Read Non-Volatile Register - Address 0x07 : 0x{buf:X2} ");
            ConfReg7WrapConfiguration = (SfWrapConfiguration)buf;
        }

        /// <summary>
        /// Compares one register with the expected byte and records it only on a match. Example:
        /// expected 0xFF with device 0xFE at address 3 throws a Verify error and leaves index 3
        /// unchanged.
        /// </summary>
        private void VerifyNonVolatileRegister(byte address, byte value)
        {
            byte regValue;
            ReadNonVolatileRegister(address, out regValue);
            if (regValue != value)
            {
                throw new ViperException(ErrorCodes.Verify, $"Volatile Register({address}) Verify Error - expected value: 0x{value:X2} from device 0x{regValue:X2}  ");
            }
            // The callers here pass addresses of at most 7, which fall inside the eight-byte array
            // created by the settings constructor.
            _parms.ConfigRegisterAfterProgramming[address] = regValue;
        }

        /// <summary>
        /// Uses opcode 0xB5 to fetch one byte at the given address; a failed status or any length
        /// other than 1 throws DeviceOperationFailed.
        /// </summary>
        private void ReadNonVolatileRegister(byte address, out byte regValue)
        {
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read NonV-Reg", 0xB5, 1, 1, 1, 4, 0, 8);

            byte[] buffer;

            //Issue ReadRegister command to device
            spiApiResponse status = _api.ReadDataFifo(cmd, address, 1, 1, out buffer);
            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceOperationFailed, "Failed to read volatile register !!! ");
            }
            // The length check keeps the buffer[0] read below from running on an empty or longer
            // reply.
            if (buffer.Length != 1)
            {
                throw new ViperException(ErrorCodes.DeviceOperationFailed, $"Volatile Register({address}) setup Error - unexpected value length from device - {buffer.Length} !!! ");
            }
            regValue = buffer[0];
        }

        /// <summary> To Validate algorithm element </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        /// <summary> To Test an Algorithm </summary>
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
