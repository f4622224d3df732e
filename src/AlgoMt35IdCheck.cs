/*
 * Prepares the device by resetting the command interface and running setup at the fast clock, then
 * restoring the clock from _parms.ClockSpeed. Setup reads the 20-byte ID and recovers the serial
 * interface by toggling two pins if the masked ID does not match. It then enters 4-byte
 * addressing, requires the flag status register to read 0x81, and writes and verifies the volatile
 * configuration bytes. The ID is read again and must match, and its last 14 bytes go to
 * _parms.UniqueId, while the original volatile register bytes are kept in
 * _parms.ConfigRegisterBeforeProgramming.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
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
public class AlgoMt35IdCheck : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private AlgoFpgaApiv04 _api;
    private AlgoMt35AlgorithmSettings _parms;

    public bool Optional => false;

    public bool Enabled { get; set; }

    public string Name => "Device Initialization, Read Device Configuration Information";

    public bool ModifiesDevice => false;

    public bool RunSerial => false;

    public AlgoMt35IdCheck(AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parameters)
    {
        _api = api;
        _parms = parameters;
        Enabled = true;
    }


    /// <summary>
    /// If any step throws, the clock stays at FastMode because the restore line is not reached.
    /// </summary>
    public void Run()
    {
        _api.ResetCommandInterface();
        _api.ClockSpeed = ClockFrequency.FastMode;

        // Running SetVolatileRegister first means the ID compared in DoIdCheck is read after any
        // interface recovery and after the addressing-mode switch.
        SetVolatileRegister();
        DoIdCheck();

        _api.ClockSpeed = _parms.ClockSpeed;
    }

    private spiApiResponse ReadDeviceId(out byte[] idBufBytes, bool printId = false)
    {
        var cmdParRd = new SQspiCommandParameters("Read ID", 0x9f, 1, 1, 1, 0, 0, 0);

        var rdResp = _api.ReadDataFifo(cmdParRd, 0, 1, 20, out var idbuf);
        if (printId)
        {
            Logger.Info(_api.CreateStringFromBuffer("ID String: ", idbuf));
        }

        if (rdResp.Fail)
        {
            throw new ViperException(ErrorCodes.PerformanceError, "Device ID Error !!! ");
        }

        // Exactly 20 bytes are required because DoIdCheck splits them into 6 chip ID bytes and 14
        // unique ID bytes.
        if (idbuf.Length != 20)
        {
            throw new ViperException(ErrorCodes.PerformanceError,
                $"Device ID Error - unexpected ID length from device - {idbuf.Length} !!! ");
        }

        idBufBytes = idbuf;
        return rdResp;
    }

    private void DoIdCheck()
    {
        if (_parms.ChipId.Length != 6 || _parms.ChipIdMask.Length != 6)
        {
            throw new ViperException(ErrorCodes.InvalidSetupData,
                "ID-Length and ID-Mask-Length needs to be 6 !!! ");
        }

        ReadDeviceId(out var idBytes);

        var chipId = new byte[6];
        _parms.UniqueId = new byte[14];
        Array.Copy(idBytes, 0, chipId, 0, 6);
        Array.Copy(idBytes, 6, _parms.UniqueId, 0, 14);

        // Masking clears the bits that should be ignored before comparing. A device byte 0x5B with
        // mask 0xF0 becomes 0x50, so ChipId must hold 0x50 there, because ChipId itself is not
        // masked.
        for (var idx = 0; idx < 6; idx++)
        {
            chipId[idx] = (byte)(chipId[idx] & _parms.ChipIdMask[idx]);
        }

        if (!chipId.SequenceEqual(_parms.ChipId))
        {
            throw new ViperException(ErrorCodes.PerformanceError,
                $"Device ID Error -  {_api.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_api.CreateStringFromBuffer("From Chip: ", chipId)} !!! ");
        }

        _api.ResetCommandInterface();
    }


    private void SetVolatileRegister()
    {
        ReadDeviceId(out var idBytes);

        var chipId = new byte[6];

        for (var idx = 0; idx < 6; idx++)
        {
            chipId[idx] = idBytes[idx];
            chipId[idx] &= _parms.ChipIdMask[idx];
        }

        // A mismatch here is not fatal: recovery runs and setup continues without re-reading the
        // ID, and the later DoIdCheck is what rejects a wrong device.
        if (!chipId.SequenceEqual(_parms.ChipId))
        {
            RecoverSpiInterface();
        }


        //## send command to enter 4 byte mode
        var cmdPar = new SQspiCommandParameters("Enter 4 Byte Address Mode", 0xB7, 1, 0, 0, 0, 0, 0, 5, 6, 0xFE, 0,
            0xFF); // 1-bit for command - cycle only
        // The write response is not checked here; the flag status read below is what confirms the
        // mode change.
        _api.WriteCmdFifoData(cmdPar, 0, Array.Empty<byte>(), false, false);

        //## read flag register and chec for 4bytemode set
        cmdPar = new SQspiCommandParameters("Read Flag Status Register", 0x70, 1, 0, 1, 0, 0, 0);
        _api.ReadDataFifo(cmdPar, 0, 1, 1, out var reg);
        if (reg[0] != 0x81)
        {
            throw new ViperException(ErrorCodes.PerformanceError,
                $"Device Not in 4 Byte Addressing Mode - Flag Register: 0x{reg[0]:X2} !!! ");
        }

        // ValueVolatileConfRegister is indexed by register address, so it must have room for index
        // 7; addresses 2 and 4 are not written.
        WriteVerifyVolatileRegister(0x00, _parms.ValueVolatileConfRegister[0]); //## address 0
        WriteVerifyVolatileRegister(0x01, _parms.ValueVolatileConfRegister[1]); //## dummy cycle address 1
        WriteVerifyVolatileRegister(0x03, _parms.ValueVolatileConfRegister[3]); //## programmable output driver address 3
        WriteVerifyVolatileRegister(0x05, _parms.ValueVolatileConfRegister[5]);

        WriteVerifyVolatileRegister(0x06, _parms.ValueVolatileConfRegister[6]);
        WriteVerifyVolatileRegister(0x07, _parms.ValueVolatileConfRegister[7]);
    }

    /// <summary>
    /// Sends bursts on EX18 through ClockTck with counts 3, 4, 5, 25, 33 and 8, each framed by EX1,
    /// then waits 10 ms before setup continues.
    /// </summary>
    private void RecoverSpiInterface()
    {
        Logger.Info(" Recover SPI Interface ");

        ClockTck(3);
        ClockTck(4);
        ClockTck(5);
        ClockTck(25);
        ClockTck(33);
        ClockTck(8);

        Thread.Sleep(10);
    }

    /// <summary>
    /// Drives EX18 and EX1 low, pulses EX18 high then low once per clock, then raises EX1 and gives
    /// EX18 one more rising edge. A call with clocks = 3 therefore yields four rising edges on EX18
    /// and leaves both pins high.
    /// </summary>
    private void ClockTck(int clocks)
    {
        _api.SetPin("EX18", false);
        _api.SetPin("EX1", false);

        for (var idx = 0; idx < clocks; idx++)
        {
            _api.SetPin("EX18", true);
            _api.SetPin("EX18", false);
        }

        _api.SetPin("EX1", true);
        _api.SetPin("EX18", false);
        _api.SetPin("EX18", true);
    }

    /// <summary>
    /// Reads first and stores the byte in ConfigRegisterBeforeProgramming at index address, so the
    /// original value is kept even when no write happens. The write and the read-back run only when
    /// the byte differs from value.
    /// </summary>
    private void WriteVerifyVolatileRegister(byte address, byte value)
    {
        var cmdParRd = new SQspiCommandParameters("Read Reg", 0x85, 1, 1, 1, 4, 0, 8);
        var cmdParWr = new SQspiCommandParameters("Write Reg", 0x81, 1, 1, 1, 4, 0, 0, 0x70, 6, 0xFFFFFF5F, 0x80,
            0xFFFFFF89);

        var firstResp = _api.ReadDataFifo(cmdParRd, address, 1, 1, out var regValue);
        if (firstResp.Fail)
        {
            throw new ViperException(ErrorCodes.PerformanceError,
                $"Failed to read volatile register !!! ");
        }

        if (regValue.Length != 1)
        {
            throw new ViperException(ErrorCodes.PerformanceError,
                $"Volatile Register({address}) setup Error - unexpected value length from device - {regValue.Length} !!! ");
        }

        _parms.ConfigRegisterBeforeProgramming[address] = regValue[0];

        if (regValue[0] != value)
        {
            var data = new[] { value };
            // The write response is not checked; success is decided by the read-back comparison
            // that follows.
            _api.WriteCmdFifoData(cmdParWr, address, data, true, true);

            var rdResp = _api.ReadDataFifo(cmdParRd, address, 1, 1, out var regValueRead);
            if (rdResp.Fail)
            {
                throw new ViperException(ErrorCodes.PerformanceError,
                    $"Failed to read volatile register !!! ");
            }

            if (regValueRead.Length != 1)
            {
                throw new ViperException(ErrorCodes.PerformanceError,
                    $"Volatile Register({address}) setup Error - unexpected value length from device - {regValueRead.Length} !!! ");
            }

            if (regValueRead[0] != value)
            {
                throw new ViperException(ErrorCodes.PerformanceError,
                    $"Volatile Register({address}) Verify Error - expected value: 0x{value:X2} from device 0x{regValueRead[0]:X2}  ");
            }
        }
    }

    /// <summary>
    /// No settings are checked, so Validate reports no errors; the remaining hooks do nothing and
    /// return false or null.
    /// </summary>
    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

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
