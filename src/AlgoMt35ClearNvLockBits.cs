/*
 * Clears the device's nonvolatile sector lock bits, first unlocking password protection when the
 * sector protection register shows it. Run reads that register and records it in the shared
 * settings. It may then send the password from the owning algorithm object and confirm the unlock
 * through the global freeze bit, and finally it issues the erase-lock-bits command. Any failed
 * transfer or failed unlock throws, so the erase is not sent after a failed unlock. The step is
 * optional and modifies the device.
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
    public class AlgoMt35ClearNvLockBits : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoMt35AlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }
        public string Name
        {
            get { return "Clear Nonvolatile Lock Bits"; }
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

        public AlgoMt35ClearNvLockBits(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Sector Protection Register", Mt35Cmd.READ_SECTOR_PROTECTION, 1, 0, 1, 0, 0, 0);

            spiApiResponse status;

            byte[] data;
            status = _api.ReadDataFifo(cmd, 0, 1, 1, out data);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.Config, "Failed to Read Sector Protection Register - " + status.ResponseString);
            }

            // Recorded before any decision so the pre-programming snapshot exists even if a later
            // step throws.
            _parms.SectorProtSecRegBeforeProgramming = data[0];

            // True only when bit 2 (0x04) is clear, since OR-ing with 0xFB yields 0xFB just then.
            // Example: 0xFB or 0x00 enter the unlock path, while 0xFF stays 0xFF and skips it. The
            // error text below treats this state as password protection mode.
            if( (data[0] | 0xFB) == 0xFB)
            {
                byte[] password = _parms.Ref.Password;

                SQspiCommandParameters pwCmd = new SQspiCommandParameters("Unlock Password Operation", 0x29, 1, 0, 1, 0, 0, 0,
                                                            0x70, 0x06, 0xFFFFFF5F, 0x80, 0xFFFFFF89);

                // Sends the password bytes from the owning algorithm object as the data of the
                // unlock command.
                status = _api.WriteCmdFifoData(pwCmd, 0, password, true);

                if (status.Fail)
                {
                    throw new ViperException(ErrorCodes.OperationNotSupported,
                        "Failed to send password unlock command");
                }
                
                SQspiCommandParameters freezeCmd = new SQspiCommandParameters("Read Global Freeze Bit", 0xA7, 1, 0, 1, 0, 0, 0);
                
                spiApiResponse freezeResponse;

                byte[] freezeData;
                freezeResponse = _api.ReadDataFifo(freezeCmd, 0, 1, 1, out freezeData);

                if (freezeResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.Config, "Failed to Read Global Freeze Bit - " + freezeResponse.ResponseString);
                }

                // Bit 0 of the freeze byte must read 1 after the unlock; 0 means the unlock did
                // not take effect, and the job stops before the erase.
                if( (freezeData[0] & 0x01) == 0x00)
                {
                    throw new ViperException(ErrorCodes.OperationNotSupported,
                        $"The Device is in Password Protection Mode, password unlock command failed to unlock - Global Freeze Bit: 0x{freezeData[0]:X2}");
                }
            }

            SQspiCommandParameters clearCmd = new SQspiCommandParameters("Erase Sector Lock Bits", 0xE4, 1, 0, 0, 0, 0, 0,
                                         0x05, 0x06, 0xfc, 0x00, 0xFF);

            // The erase carries no data bytes and runs whether or not the unlock path was taken.
            status = _api.WriteCmdFifoData(clearCmd, 0, Array.Empty<byte>(), true);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.OperationNotSupported,
                    $" Failed to clear Lock Bits - Status: {status.ResponseValue:X}");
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
