/*
 * Reads the whole OTP page from the device into the slice the framework passes to Read. BeginRange
 * records the region and turns the start slice index into a byte offset, which Read only logs. The
 * device read always starts at address 0 and always covers OtpPageSize bytes. SliceSize writes
 * straight through to the shared settings, so setting it also changes the page size used by the
 * other OTP operations.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    [Serializable]
    internal class OtpReadOperation : IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoFpgaApiv04 _api;
        private AlgoMt35AlgorithmSettings _parms;
        private IMemoryRegion _currentRegion;
        private uint _startOffset;
        private bool _enabled = true;

        public OtpReadOperation(AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  ****   OtpReadOperation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId , _startOffset, _parms.OtpPageSize);
            Logger.Info("   DUT{0}  ****   OtpReadOperation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            SQspiCommandParameters parameters = new SQspiCommandParameters("OTP Read 4 Byte Addressing", 0x4B, 1, 1, 1, 4, 0, 8);
            spiApiResponse dataResponse = _api.ReadDataFifo(parameters, 0, 1, (uint)_parms.OtpPageSize , out byte[] data);

            if (dataResponse.Fail)
                throw new ViperException(ErrorCodes.ReadFault, "Read OTP Error !!! ");

            // A short read is rejected as a ReadFault before the copy, so the slice never receives
            // partial data.
            if(data.Length != _parms.OtpPageSize)
                throw new ViperException(ErrorCodes.ReadFault, string.Format("Read OTP Error - unexpected data length from device - {0} !!! ", data.Length));
            
            // dataSlice.Data must hold at least OtpPageSize bytes, otherwise Array.Copy throws
            // ArgumentException; any bytes after the page are left untouched.
            Array.Copy(data, 0, dataSlice.Data, 0, _parms.OtpPageSize);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Byte offset = slice index × page size; for example, slice 2 with a 64-byte page
            // gives 0x80.
            _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
        }

        public void EndRange() { }

        public long SliceSize
        {
            get => _parms.OtpPageSize;
            // Changes the shared settings object, not a local copy, so every operation built on
            // the same settings sees the new size.
            set => _parms.OtpPageSize = value;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional => true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "Read OTP";

        public bool ModifiesDevice => false;

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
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
}
