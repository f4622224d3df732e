/*
 * Verifies the OTP page by reading it back from device address 0 and comparing it byte for byte
 * with the data of the slice handed to EndWrite. ExpectedBuffer is allocated once in the
 * constructor with OtpPageSize bytes and refilled from the slice on each call. A failed read, a
 * wrong length or a mismatch raises a VerifyFault; a mismatch first logs both expected and actual
 * data.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    [Serializable]
    public class OtpVerifyOperation : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoMt35AlgorithmSettings _parms;
        private AlgoFpgaApiv04 _api;

        /// <summary>
        /// Reused across calls; its length is fixed at construction, so it matches only read-back
        /// data of that same page size.
        /// </summary>
        private byte[] ExpectedBuffer;

        public bool Optional => true;

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name => "Verify";

        public bool ModifiesDevice => false;

        public long SliceSize => _parms.OtpPageSize;


        public OtpVerifyOperation(AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            _enabled = true;

            ExpectedBuffer = new byte[_parms.OtpPageSize];

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        { }

        public void EndRange(int[] rangeCrcs)
        { }

        public void BeginWrite(IMultiSlice slice)
        {  }

        public void EndWrite(IMultiSlice slice)
        {
            Console.WriteLine("    OtpVerifyOperation.EndWrite()  slice.SliceOffset: 0x{0} ", slice.SliceOffset.ToString("X8"));

            SQspiCommandParameters parameters = new SQspiCommandParameters("OTP Read 4 Byte Addressing", 0x4B, 1, 1, 1, 4, 0, 8);
            spiApiResponse dataResponse = _api.ReadDataFifo(parameters, 0, 1, (uint)_parms.OtpPageSize, out byte[] data);

            // A failed transfer is reported before any comparison, so its fault message differs
            // from a data mismatch.
            if (dataResponse.Fail)
                throw new ViperException(ErrorCodes.VerifyFault, "Read OTP Error !!! ");

            if(data.Length != _parms.OtpPageSize)
                throw new ViperException(ErrorCodes.VerifyFault, string.Format("Read OTP Error - unexpected data length from device - {0} !!! ", data.Length));

            // Copies only the first OtpPageSize bytes of the slice, so slice.Data must be at least
            // that long; anything after them is not verified.
            Array.Copy(slice.Data, 0, ExpectedBuffer, 0, _parms.OtpPageSize);

            // SequenceEqual compares length and content, so both arrays must be exactly one page
            // for the verify to pass.
            if (!data.SequenceEqual(ExpectedBuffer))
            {
                Logger.Info(_api.CreateStringFromBuffer("Expected OTP data: ", ExpectedBuffer));
                Logger.Info(_api.CreateStringFromBuffer("Actual   OTP data: ", data));
                throw new ViperException(ErrorCodes.VerifyFault, "OTP Memory - Check Log for more info.");
            }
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
