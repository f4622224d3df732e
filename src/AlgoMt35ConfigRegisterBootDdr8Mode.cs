/*
 * Programs and checks the device's nonvolatile configuration register, with the action chosen by
 * _parms.JobOperation. Each register byte is held in a configurable property. A program job writes
 * addresses 1, 3, 5, 6 and 7 one command at a time and then reads each one back. A verify-only job
 * does just the read-back, and a read job copies the device bytes into the properties. Each failed
 * command, wrong-length read or mismatch throws ViperException and stops the remaining addresses,
 * and each verified byte is recorded in _parms.ConfigRegisterAfterProgramming, keyed by its
 * register address.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using AlgoApi;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

// ReSharper disable once CheckNamespace
namespace AlgoLorririaMT35X;

[Serializable]
public class AlgoMt35ConfigRegisterBootDdr8Mode : IRun, IOperation
{
    /// <summary>
    /// Only one member exists, and Run never writes, verifies or reads address 0, so ConfReg0IoMode
    /// has no effect on the device here.
    /// </summary>
    public enum SfIoMode
    {
        [Description("0xFF: Do not change - BOOT DDR x8")]
        ExtendedSpi = 0xFF,
    }

    /// <summary>
    /// Member values are the raw register bytes: Run casts the property to byte and sends it
    /// unchanged, so choosing AddressFourByte writes 0xFE to address 5.
    /// </summary>
    public enum SfBeyond128MbAddressing
    {
        [Description("0xFF: 3-byte address (Default)")]
        AddressThreeByte = 0xFF,

        [Description("0xFE: 4-byte address")]
        AddressFourByte = 0xFE,
    }

    public enum SfXipConfiguration
    {
        [Description("0xFF: XIP disabled (Default)")]
        XipDisabled = 0xFF,

        [Description("0xFE: 8IOFR XIP")]
        Xip8Iofr = 0xFE,

        [Description("0xFD: 8OFP XIP")]
        Xip8Ofp = 0xFD,

        [Description("0xF8: FAST READ XIP")]
        XipFastRead = 0xF8,
    }

    public enum SfWrapConfiguration
    {
        [Description("0xFF: Continuous (Default)")]
        WrapContinuous = 0xFF,

        [Description("0xFE: 64-byte wrap")]
        Wrap64Byte = 0xFE,

        [Description("0xFD: 32-byte wrap")]
        Wrap32Byte = 0xFD,

        [Description("0xFC: 16-byte wrap")]
        Wrap16Byte = 0xFC,
    }

    public enum SfProgOutputStrength
    {
        [Description("0xFF: 50ohm (Default)")]
        Strength50Ohm = 0xFF,

        [Description("0xFE: 35ohm")]
        Strength35Ohm = 0xFE,

        [Description("0xFD: 25ohm")]
        Strength25Ohm = 0xFD,

        [Description("0xFC: 18ohm")]
        Strength18Ohm = 0xFC,
    }

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private AlgoFpgaApiv04 _api;
    private AlgoMt35AlgorithmSettings _parms;

    public bool Optional => true;

    public string Name => "Nonvolatile Configuration Register";

    public bool ModifiesDevice => true;

    public bool RunSerial => false;

    public bool Enabled { get; set; }

    [Configurable("Address 0 - I/O Mode ", ConfigurationAccess.AllUsers | ConfigurationAccess.Running,
        "See Notes for more info... ")]
    public SfIoMode ConfReg0IoMode { get; set; }


    /// <summary>
    /// Sent to address 1 as a raw byte with no enum to limit it; Validate accepts only 0x00 through
    /// 0x1F.
    /// </summary>
    [Configurable("Address 1 - Dummy Cycle Configuration ", ConfigurationAccess.AllUsers | ConfigurationAccess.Running,
        "See Notes for more info... ", presentation: ConfigurationPresentation.Hex)]
    public byte ConfReg1DummycycleConfig { get; set; }

    [Configurable("Address 3 - Programmable output drive strength ",
        ConfigurationAccess.AllUsers | ConfigurationAccess.Running,
        "See Notes for more info... ")]
    public SfProgOutputStrength ConfReg3ProgOutputStrength { get; set; }

    [Configurable("Address 5 - Beyond 128Mb address configuration ",
        ConfigurationAccess.AllUsers | ConfigurationAccess.Running,
        "See Notes for more info... ")]
    public SfBeyond128MbAddressing ConfReg5Beyond128Mb { get; set; }

    [Configurable("Address 6 - XIP configuration ", ConfigurationAccess.AllUsers | ConfigurationAccess.Running,
        "See Notes for more info... ")]
    public SfXipConfiguration ConfReg6XipConfiguration { get; set; }

    [Configurable("Address 7 - Wrap Configuration ", ConfigurationAccess.AllUsers | ConfigurationAccess.Running,
        "See Notes for more info... ")]
    public SfWrapConfiguration ConfReg7WrapConfiguration { get; set; }

    /// <summary>
    /// Every enum property starts at its 0xFF member, and the dummy cycle byte starts at 0x1F, the
    /// highest value Validate accepts.
    /// </summary>
    public AlgoMt35ConfigRegisterBootDdr8Mode(AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parms)
    {
        _api = api;
        _parms = parms;
        Enabled = true;

        ConfReg0IoMode = SfIoMode.ExtendedSpi;
        ConfReg1DummycycleConfig = 31; //0x1F
        ConfReg3ProgOutputStrength = SfProgOutputStrength.Strength50Ohm;
        ConfReg5Beyond128Mb = SfBeyond128MbAddressing.AddressThreeByte;
        ConfReg6XipConfiguration = SfXipConfiguration.XipDisabled;
        ConfReg7WrapConfiguration = SfWrapConfiguration.WrapContinuous;
    }


    public void Run()
    {
        // Any other JobOperation matches no case and Run returns without touching the device or
        // raising an error.
        switch (_parms.JobOperation)
        {
            case JobOperation.ProgramVerify:
                // All five writes finish before any read-back, and they run in ascending address
                // order, so a failure partway through leaves the earlier addresses already changed
                // on the device.
                WriteNonVolatileRegister(0x01, ConfReg1DummycycleConfig);
                WriteNonVolatileRegister(0x03, (byte)ConfReg3ProgOutputStrength);
                WriteNonVolatileRegister(0x05, (byte)ConfReg5Beyond128Mb);
                WriteNonVolatileRegister(0x06, (byte)ConfReg6XipConfiguration);
                WriteNonVolatileRegister(0x07, (byte)ConfReg7WrapConfiguration);

                VerifyNonVolatileConfigurationRegister();
                break;

            case JobOperation.VerifyOnly:
                VerifyNonVolatileConfigurationRegister();
                break;

            // The ReadDevice job only reads the registers back into the properties and logs them.
            // It never compares them, so unexpected values do not fail the job.
            case JobOperation.ReadDevice:
                ReadNonVolatileConfigurationRegister();
                break;
        }
    }

    private void WriteNonVolatileRegister(byte address, byte value)
    {
        var cmdPar = new SQspiCommandParameters("Write NonV-Reg", 0xB1, 1, 1, 1, 4, 0, 0, 0x70, 6, 0xFFFFFF5F, 0x80,
            0xFFFFFF89);
        var writeData = new[] { value };

        // The register address travels as the command address and the value as a single data byte;
        // a failed response throws, so later addresses in Run are not written.
        var resp = _api.WriteCmdFifoData(cmdPar, address, writeData, true, true);
        if (resp.Fail)
        {
            throw new ViperException(ErrorCodes.WriteError,
                $"Non-Volatile Register({address}) Write Error - value: 0x{value:X2} ");
        }
    }

    private void VerifyNonVolatileConfigurationRegister()
    {
        // Compares in the same address order as the write path; the first mismatch throws, so
        // later addresses are neither checked nor recorded.
        VerifyNonVolatileRegister(0x01, ConfReg1DummycycleConfig);
        VerifyNonVolatileRegister(0x03, (byte)ConfReg3ProgOutputStrength);
        VerifyNonVolatileRegister(0x05, (byte)ConfReg5Beyond128Mb);
        VerifyNonVolatileRegister(0x06, (byte)ConfReg6XipConfiguration);
        VerifyNonVolatileRegister(0x07, (byte)ConfReg7WrapConfiguration);
    }

    private void ReadNonVolatileConfigurationRegister()
    {
        // ### dummy cycle address 0x01
        ReadNonVolatileRegister(0x01, out var regValue);
        Logger.Info($"### Read Non-Volatile Register - Address 0x01 : 0x{regValue:X2} ");
        // Overwrites the configured value with what the device holds, so a later program or verify
        // in the same session uses the device contents.
        ConfReg1DummycycleConfig = regValue;

        ReadNonVolatileRegister(0x03, out regValue);
        Logger.Info($"### Read Non-Volatile Register - Address 0x03 : 0x{regValue:X2} ");
        // A device byte with no matching member still casts, so after a read the property can hold
        // a value the enum does not name.
        ConfReg3ProgOutputStrength = (SfProgOutputStrength)regValue;

        ReadNonVolatileRegister(0x05, out regValue);
        Logger.Info($"### Read Non-Volatile Register - Address 0x05 : 0x{regValue:X2} ");
        ConfReg5Beyond128Mb = (SfBeyond128MbAddressing)regValue;

        ReadNonVolatileRegister(0x06, out regValue);
        Logger.Info($"### Read Non-Volatile Register - Address 0x06 : 0x{regValue:X2} ");
        ConfReg6XipConfiguration = (SfXipConfiguration)regValue;

        ReadNonVolatileRegister(0x07, out regValue);
        Logger.Info($"### Read Non-Volatile Register - Address 0x07 : 0x{regValue:X2} ");
        ConfReg7WrapConfiguration = (SfWrapConfiguration)regValue;
    }

    private void VerifyNonVolatileRegister(byte address, byte value)
    {
        ReadNonVolatileRegister(address, out var regValue);

        if (regValue != value)
        {
            throw new ViperException(ErrorCodes.DataCompareError,
                $"Volatile Register({address}) Verify Error - expected value: 0x{value:X2} from device 0x{regValue:X2}  ");
        }

        // Reached only on a match, so the stored byte always equals the expected one; the array is
        // indexed by register address and must have room for index 7.
        _parms.ConfigRegisterAfterProgramming[address] = regValue;
    }

    private void ReadNonVolatileRegister(byte address, out byte regValue)
    {
        var cmdPar = new SQspiCommandParameters("Read NonV-Reg", 0xB5, 1, 1, 1, 4, 0, 8);

        // Asks for exactly one byte; a failed response or a buffer of any other length throws
        // before regValue is assigned, so callers never receive a partial read.
        var resp = _api.ReadDataFifo(cmdPar, address, 1, 1, out var buffer);
        if (resp.Fail)
        {
            throw new ViperException(ErrorCodes.PerformanceError,
                $"Failed to read volatile register !!! ");
        }

        if (buffer.Length != 1)
        {
            throw new ViperException(ErrorCodes.PerformanceError,
                $"Volatile Register({address}) setup Error - unexpected value length from device - {buffer.Length} !!! ");
        }

        regValue = buffer[0];
    }

    /// <summary>
    /// Returns true when it added an error and false when the settings pass. Only the dummy cycle
    /// byte is checked, for example 0x1F passes and 0x20 adds an InvalidParameter error.
    /// </summary>
    public bool Validate(Collection<DriverValidationError> errors)
    {
        var hasErrors = false;

        if (ConfReg1DummycycleConfig >= 0x20)
        {
            errors.Add(new DriverValidationError(ViperExceptions.ErrorCodes.InvalidParameter,
                $"Invalid value in Dummy Cycle Configuration - Value:0x{ConfReg1DummycycleConfig:X2} - Needs to be between 0x00 and 0x1F."));
            hasErrors = true;
        }

        return hasErrors;
    }

    /// <summary>
    /// Test and the data and string hooks below do nothing here: Test reports false and the others
    /// return null.
    /// </summary>
    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public byte[] GetData(byte[] dat)
    {
        return null;
    }

    public byte[] PutData(byte[] dat)
    {
        return null;
    }

    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }
}
