/*
 * Programs the OTP page from the slice passed to EndWrite, in one write command to device address
 * 0. The first OtpPageSize bytes of the slice are copied into _writeBuffer, allocated at that size
 * in the constructor, and sent with opcode 0x42. A failed response raises a ProgramFault carrying
 * the response text and value.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    [Serializable]
    public class OtpWriteOperation : IConsumeData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoMt35AlgorithmSettings _parms;
        private AlgoFpgaApiv04 _api;

        /// <summary>
        /// Holds exactly one page, so the command always sends OtpPageSize bytes; a slice shorter
        /// than that makes the copy in EndWrite throw.
        /// </summary>
        private byte[] _writeBuffer;

        public string Name => "Program";

        public bool Optional => true;

        private bool enabled = true;
        public bool Enabled { get => enabled; set => enabled = value; }

        public bool ModifiesDevice => true;

        public long SliceSize => _parms.OtpPageSize;


        public OtpWriteOperation(AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            enabled = true;

            _writeBuffer = new byte[_parms.OtpPageSize];

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex) { }

        public void BeginWrite(IMultiSlice slice) { }

        public void EndWrite(IMultiSlice slice)
        {
            // Write on OtpSize continuously.
            Array.Copy(slice.Data, 0, _writeBuffer, 0, _parms.OtpPageSize);

            SQspiCommandParameters parameters = new SQspiCommandParameters("OTP Read 4 Byte Addressing", 0x42, 1, 1, 1, 4, 0, 0, 0x70, 0x6, 0xFFFFFF5F, 0x80, 0xFFFFFF89);
            // The whole page goes out in a single call at address 0; the slice offset plays no
            // part, so every call targets the same page.
            spiApiResponse result = _api.WriteCmdFifoData(parameters, 0, _writeBuffer, true, true);

            // The ProgramFault carries the response value in eight hex digits alongside its text.
            if (result.Fail)
                throw new ViperException(ErrorCodes.ProgramFault, string.Format("Write OTP Error - {0} - Value: 0x{1:X8} ", result.ResponseString, result.ResponseValue));
        }

        public void EndRange() { }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
