/*
 * Checks that the one-time-programmable page is still erased by reading it whole and comparing it
 * with a buffer of 0xFF bytes. The buffer is built once in the constructor from OtpPageSize and is
 * exposed as RepeatData; RepeatLength and SliceSize also equal the page size, and both setters
 * ignore what they are given. The check runs in EndWrite, which reads from device address 0
 * whatever the slice is. A failed read, a short read or any byte that is not 0xFF raises a
 * RepeatFault.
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
    public class OtpBlankCheckOperation : IRepeatDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoMt35AlgorithmSettings _parms;
        private AlgoFpgaApiv04 _api;

        public bool Optional => true;

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// All 0xFF and sized once at construction from OtpPageSize; it is both the RepeatData
        /// handed out and the blank pattern EndWrite compares against.
        /// </summary>
        private byte[] buffer;

        public string Name => "Verify OTP";

        public bool ModifiesDevice => false;

        public long SliceSize => _parms.OtpPageSize;

        public long RepeatLength
        {
            get
            {
                return _parms.OtpPageSize;
            }
            set
            {
            }
        }

        public byte[] RepeatData
        {
            get
            {
                return buffer;
            }
            set
            {
            }
        }

        public OtpBlankCheckOperation(AlgoFpgaApiv04 api, AlgoMt35AlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            _enabled = true;

            buffer = new byte[_parms.OtpPageSize];
            for (int i = 0; i < _parms.OtpPageSize; i++)
            {
                buffer[i] = 0xFF;
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        { }

        public void BeginWrite(IMultiSlice slice)
        { }

        public void EndWrite(IMultiSlice slice)
        {
            // Reads the full OTP page in one command from address 0 with opcode 0x4B; the read and
            // verify operations use identical parameters.
            SQspiCommandParameters parameters = new SQspiCommandParameters("OTP Read 4 Byte Addressing", 0x4B, 1, 1, 1, 4, 0, 8);
            spiApiResponse dataResponse = _api.ReadDataFifo(parameters, 0, 1, (uint)_parms.OtpPageSize, out byte[] data);

            if (dataResponse.Fail)
                throw new ViperException(ErrorCodes.RepeatFault, "Read OTP Error !!! ");

            // Catches a partial transfer before the comparison, so a short read is reported as a
            // length error rather than a content mismatch.
            if (data.Length != _parms.OtpPageSize)
                throw new ViperException(ErrorCodes.RepeatFault, string.Format("Read OTP Error - unexpected data length from device - {0} !!! ", data.Length));

            // SequenceEqual also checks length, so the page must match the constructor-sized
            // buffer byte for byte. Only the actual data is logged, since the expected content is
            // all 0xFF.
            if (!data.SequenceEqual(buffer))
            {
                Logger.Info(_api.CreateStringFromBuffer("Actual   OTP data: ", data));
                throw new ViperException(ErrorCodes.RepeatFault, "OTP Memory BlankCheck - See Log for OTP data");
            }
        }

        public void EndRange()
        {
            // Writes a trace line to the console only; nothing is read from or sent to the device
            // here.
            Console.WriteLine("    OtpBlankCheckOperation.EndRange() - ");
        }

        public void EndRange(int[] rangeCrcs)
        {
            Console.WriteLine("    OtpBlankCheckOperation.EndRange() V3 - ");
        }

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
