/*
 * Erases the device in 128 kB sectors, asking the API to erase sixteen sectors per request,
 * starting at address 0 and stepping through a range derived from _parms.NumUserPages. After each
 * request it waits on EndVerifyData. A failed wait throws a write-timeout ViperException naming
 * that batch's start address, which stops the remaining batches.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

// ReSharper disable once CheckNamespace
namespace AlgoLorririaMT35X;

[Serializable]
public class AlgoMt35Erase : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private AlgoFpgaApiv04 _api;
    private AlgoMt35AlgorithmSettings _parms;

    public bool Optional => false;

    private bool _enabled = true;
    public bool Enabled { get { return _enabled; } set { _enabled = value; } }
    public string Name => "MT35-Erase";

    public bool ModifiesDevice => true;

    public bool RunSerial => false;

    public AlgoMt35Erase(AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parms)
    {
        _api = api;
        _parms = parms;
    }

    //======================================
    // Sector Erase Standard Sequence
    //======================================
    public void Run()
    {
        var cmdParEr = new SQspiCommandParameters("Erase Command - Sector Erase (128 kB)", 0xd8, 1, 1, 1, 4, 0, 0, 0x70,
            6, 0xFFFFFF5F, 0x80, 0xFFFFFF89);

        // The bound uses integer division. NumUserPages / 512 = 64 gives sector = 0, 16, 32 and
        // 48, that is addresses 0, 0x200000, 0x400000 and 0x600000. A bound of 0 erases nothing,
        // while any bound from 1 to 16 still runs one batch at address 0.
        for (uint sector = 0; sector < _parms.NumUserPages / 512; sector += 16)
        {
            // sector * 4096 * 32 equals sector * 128 kB. With sector = 16, the address is 0x200000,
            // which is 16 sectors past the previous batch.
            var address = sector * 4096 * 32;
            _api.EraseDevice(cmdParEr, 16, 128 * 1024, address, 128 * 1024);

            if (_api.EndVerifyData(20000).Fail)
                throw new ViperException(ErrorCodes.WriteTimeOut,
                    $" Device Erase TimeOut ERROR at address 0x{address:X} ");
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
