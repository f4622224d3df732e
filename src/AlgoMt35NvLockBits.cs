/*
 * Programs, verifies and reports per-sector non-volatile lock bits on the device, one status byte
 * per 128 KiB sector, addressed at index × 0x20000. Validate turns the LockBits text (indices and
 * ranges such as "0-3,7") into the Regions array: 0x00 for each listed sector and 0xFF for the
 * rest. Validate therefore has to run before Run touches Regions. Run picks a path from the job
 * operation: ProgramLockBits sends a write command for each 0x00 entry, and
 * VerifyPersistentProtectionBits reads every sector back, compares it with Regions and stores a
 * run-length summary in the shared settings. ReadSectorProtection only reads and logs the same
 * kind of summary, covering every sector of the device.
 */
using AlgoApi;
using AlgoFoundation;
using Algorithms.Base;
using DataIO.Logger;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using ViperExceptions;

namespace AlgoLorririaMT35X
{
    [Serializable]
    public class AlgoMt35NvLockBits : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;

        private AlgoMt35AlgorithmSettings _parms;

        /// <summary>
        /// Number of lock-bit sectors, fixed in the constructor from the user area size; it sizes
        /// Regions, bounds every index in Validate and limits the loop in ReadSectorProtection.
        /// </summary>
        private long _numberOfSectors;

        public bool Optional => true;

        public string Name => "Security Settings";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        
        /// <summary>
        /// Opcode for reading one sector's lock-bit byte; both the verify path and the read-device
        /// path use it with the same command parameters.
        /// </summary>
        private byte _readCommand = 0xE2;
        /// <summary>
        /// Opcode used by ProgramLockBits to set one sector's lock bit; it is sent with an address
        /// and an empty data array.
        /// </summary>
        private byte _writeCommand = 0xE3;
        private byte _readAspRegCommand = Mt35Cmd.READ_SECTOR_PROTECTION;

        public AlgoMt35NvLockBits(IAlgoFpgaV04 api, AlgoMt35AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // Total user bytes divided by the 0x20000 sector size. For example, 512 pages of 256
            // bytes give 0x20000 bytes and so one sector; any remainder smaller than a sector is
            // dropped.
            _numberOfSectors = SectorsCount(parms.PageSize * _parms.NumUserPages);
        }


        [Configurable("Set Lock Bits - Enable", (ConfigurationAccess)800, "Enables the Lock bit register operation\n Disabling this operation can reduce overhead time if the operation is not needed.", (ConfigurationPresentation)0, (NumberBase)0, "", "", "", (Condition)0, (object)null, DependencyOperand.And)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Filled by Validate with one byte per sector: 0x00 for each index listed in LockBits and
        /// 0xFF otherwise. ProgramLockBits and the verify path both read it.
        /// </summary>
        [Configurable("Set Lock Bits", (ConfigurationAccess)310, "Lock Bit Array", (ConfigurationPresentation)11, (NumberBase)0, "", "", "", (Condition)0, (object)null, DependencyOperand.And)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Comma-separated indices and inclusive ranges in strictly ascending order, e.g. "0-3,5";
        /// Validate strips whitespace before parsing.
        /// </summary>
        [Configurable("Lock Bits Security Register", (ConfigurationAccess)300, "Enter the indices of the Lock Bit registers to be set to 0xFF(Protected)\nSee Notes for more info...", (ConfigurationPresentation)0, (NumberBase)0, "", "", "", (Condition)0, (object)null, DependencyOperand.And)]
        [DependentConfigurable("Set Lock Bits - Enable", 0, true)]
        public string LockBits { get; set; }

        /// <summary>
        /// ProgramVerify writes the bits and then reads them back; VerifyOnly only reads back;
        /// ReadDevice only logs the current state. Any other operation leaves the lock bits
        /// untouched.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:
                    ProgramLockBits();
                    // Verification follows programming, so the read-back compares the device
                    // against the same Regions just written and also rebuilds the summary string.
                    VerifyPersistentProtectionBits();
                    break;
                case JobOperation.VerifyOnly:
                    VerifyPersistentProtectionBits();
                    break;
                case JobOperation.ReadDevice:
                    ReadSectorProtection();
                    break;
                default:
                    break;
            }
        }

        private void VerifyPersistentProtectionBits()
        {
            // Reset so the summary describes only this read-back; each completed run of equal
            // bytes is appended as "Lock Bits a - b == status, ".
            _parms.NvLockBitsAfterProgramming = "";
            byte lastDefinedRegionStatus = 0;
            int lastDefinedRegionIndex = 0;

            // Walks Regions rather than _numberOfSectors, so an empty Regions reads nothing and
            // leaves the summary empty.
            for (int regionIndex = 0; regionIndex < Regions.Length; regionIndex++)
            {
                long address = GetAddressFromRegionIndex(regionIndex);

                SQspiCommandParameters parameters = new SQspiCommandParameters("Read Lock Bits", _readCommand, 1, 1, 1, 4, 0, 0);
                spiApiResponse result = _api.ReadDataFifo(parameters, (uint)address, 1, 1, out byte[] data);
                if (result.Fail) throw new ViperException(ErrorCodes.SecureFault, "Failed to Read Lock Bits - " + result.ResponseString);

                // Any sector whose byte differs from the expected value aborts the whole verify
                // with a VerifyFault, leaving the summary incomplete.
                if (data[0] != Regions[regionIndex])
                {                                                
                    throw new ViperException(ErrorCodes.VerifyFault, $"Verify Lock Bits Error: Lock Bits Index {regionIndex} - Address 0x{address:X4} - Expected:0x{Regions[regionIndex]:X2} - Actual:0x{data[0]:X2} ");                  
                }

                // The first sector opens a run, and a change of status closes the previous run at
                // regionIndex - 1. For example, with read-back 00,00,FF,FF, index 2 differs, so
                // "Lock Bits 0 - 1 == 00 - Protected, " is appended and a new run starts at 2.
                if (regionIndex == 0)
                {
                    lastDefinedRegionStatus = data[0];
                    lastDefinedRegionIndex = 0;
                }
                else if (data[0] != lastDefinedRegionStatus)
                {                     
                    _parms.NvLockBitsAfterProgramming += string.Format("Lock Bits {0} - {1} == {2}, ", lastDefinedRegionIndex, regionIndex - 1, FormatValue(lastDefinedRegionStatus));
                    lastDefinedRegionStatus = data[0];
                    lastDefinedRegionIndex = regionIndex;
                }

                // The final run is never closed by a change, so it is appended here; in the
                // example above this adds "Lock Bits 2 - 3 == FF - NOT Protected, ". A
                // single-sector array yields one "0 - 0" entry.
                if (regionIndex == Regions.Length - 1)
                {                 
                    _parms.NvLockBitsAfterProgramming += string.Format("Lock Bits {0} - {1} == {2}, ", lastDefinedRegionIndex, regionIndex, FormatValue(lastDefinedRegionStatus));
                }

            }
        }

        private long GetAddressFromRegionIndex(int regionIndex)
        {
            // Sectors are 0x20000 bytes apart, so index 3 maps to 0x60000. The long literal makes
            // the multiply run in long before callers cast to uint.
            return regionIndex * 0x00020000L;
        }

        private void ReadSectorProtection()
        {
            SQspiCommandParameters parameters = new SQspiCommandParameters("Read Lock Bits", _readCommand, 1, 1, 1, 4, 0, 0);
            spiApiResponse result = _api.ReadDataFifo(parameters, (uint)GetAddressFromRegionIndex(0), 1, 1, out byte[] data);
            if (result.Fail) throw new ViperException(ErrorCodes.SecureFault, "Failed to Read Lock Bits - " + result.ResponseString);

            // Sector 0 is read first only to seed the run status, so the loop's first iteration
            // sees no change.
            byte lastDefinedRegionStatus = data[0];
            int lastDefinedRegionIndex = 0;

            // Loops over every sector of the device rather than Regions, so this path does not
            // depend on Validate having filled Regions.
            for (int regionIndex = 0; regionIndex < _numberOfSectors; regionIndex++)
            {
                result = _api.ReadDataFifo(parameters, (uint)GetAddressFromRegionIndex(regionIndex), 1, 1, out data);
                if (result.Fail) throw new ViperException(ErrorCodes.SecureFault, "Failed to Read Lock Bits - " + result.ResponseString);

                // The last sector must close whatever run is open. If it matches, one line covers
                // the run up to it; otherwise the previous run ends at regionIndex - 1 and the
                // last sector gets its own line. For example, 00,00,FF logs 0 - 1 Protected and
                // then 2 - 2 NOT Protected.
                if (regionIndex == _numberOfSectors - 1)
                {
                    if (data[0] == lastDefinedRegionStatus)
                    {
                        Logger.Info(string.Format("Lock Bits {0} - {1} == {2}", lastDefinedRegionIndex, regionIndex, FormatValue(lastDefinedRegionStatus)));
                    }
                    else
                    {
                        Logger.Info(string.Format("Lock Bits {0} - {1} == {2}", lastDefinedRegionIndex, regionIndex - 1, FormatValue(lastDefinedRegionStatus)));
                        Logger.Info(string.Format("Lock Bits {0} - {1} == {2}", regionIndex, regionIndex, FormatValue(data[0])));
                    }
                }
                else
                {
                    // A change mid-array logs the finished run and starts a new one at this index;
                    // equal bytes just extend the current run.
                    if (data[0] != lastDefinedRegionStatus)
                    {
                        Logger.Info(string.Format("Lock Bits {0} - {1} == {2}", lastDefinedRegionIndex, regionIndex - 1, FormatValue(lastDefinedRegionStatus)));
                        lastDefinedRegionStatus = data[0];
                        lastDefinedRegionIndex = regionIndex;
                    }
                }
            }
        }

        private string FormatValue(byte value)
        {
            // Only 0x00 counts as protected. Any other byte, not just 0xFF, is reported with its
            // hex value, e.g. 0x7F gives "7F - NOT Protected".
            if (value == 0) return "00 - Protected";
            else return $"{value:X2} - NOT Protected";
        }

        private void ProgramLockBits()
        {
            for (int regionIndex = 0; regionIndex < Regions.Length; regionIndex++)
            {
                // Only 0x00 entries send a command; 0xFF entries send nothing, so those sectors
                // are left in whatever state the device already holds.
                if (Regions[regionIndex] == 0)
                {
                    uint address = (uint)GetAddressFromRegionIndex(regionIndex);

                    SQspiCommandParameters spiCmd = new SQspiCommandParameters("Set Lock Bit", _writeCommand, 1, 1, 0, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
                    // The sector is selected by the address alone; the data array passed with the
                    // command is empty.
                    spiApiResponse response = _api.WriteCmdFifoData(spiCmd, address, new byte[0], true, true);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFault, $" Failed to write Lock Bit At Address {address:X2}- Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
                    }
                }
            }
        }



        public static long SectorsCount(long sizeInBytes)
        {
            // Integer division: 0x60000 bytes give 3 sectors, and 0x1FFFF bytes give 0.
            return sizeInBytes / 0x20000;
        }

        /// <summary>
        /// Returns true to stop the job when the LockBits text is invalid, after adding one
        /// DriverValidationError; false means Regions was built. Within this class it is the only
        /// code that rebuilds Regions, so it has to run before Run.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            try
            {
                // Regex.Replace throws ArgumentNullException for a null input. That is caught
                // below, so an unset LockBits counts as empty and leaves every sector at 0xFF.
                LockBits = Regex.Replace(LockBits, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                LockBits = "";
            }

            // Rebuilt on every call so selections from an earlier validation do not carry over;
            // every sector starts at 0xFF.
            Regions = new byte[_numberOfSectors];

            for (int i = 0; i < Regions.Length; i++)
            {
                Regions[i] = 0xff;
            }

            if (!LockBits.Equals(String.Empty))
            {
                // Anything other than digits, commas and hyphens is rejected up front, and the
                // first offending character is reported; for example "1;2" fails on ";".
                Regex illegalCharacterRegex = new Regex("[^0-9,-]");
                if (illegalCharacterRegex.IsMatch(LockBits))
                {
                    errors.Add(new DriverValidationError(200, String.Format("Invalid Character \"{0}\" in lock bit enabled Regions Definition: {1} ", illegalCharacterRegex.Match(LockBits), LockBits)));
                    return true; //Error Stop Running
                }

                // A token is either one index or exactly one inclusive range. Forms such as "1-",
                // "-3", "1-2-3", or an empty token from ",," fall through to the
                // invalid-definition error.
                Regex rangeRegex = new Regex(@"^[0-9]+-[0-9]+$");
                Regex indexRegex = new Regex(@"^[0-9]+$");

                string[] regionRanges = LockBits.Split(',');
                // Holds the end of the previous token and enforces strictly ascending,
                // non-overlapping tokens. The first token is exempt through the i != 0 checks,
                // since this starts at 0.
                int highestIndex = 0;

                for (int i = 0; i < regionRanges.Length; i++)
                {
                    if (rangeRegex.IsMatch(regionRanges[i])) //Region Range
                    {
                        string[] range = regionRanges[i].Split('-');
                        int lhs;
                        // The regex already guarantees digits, so TryParse fails only for values
                        // too large for int, e.g. "99999999999".
                        if (!int.TryParse(range[0], out lhs))
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Error parsing lower lock bit region range index. lock bit range: {0}", regionRanges[i])));
                            return true; //Error Stop Running
                        }

                        int rhs;
                        if (!int.TryParse(range[1], out rhs))
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Error parsing upper lock bit region range index. lock bit range: {0}", regionRanges[i])));
                            return true; //Error Stop Running
                        }

                        // Only the upper bound needs this check because lhs <= rhs is enforced
                        // next; with 512 sectors, "500-512" fails.
                        if (rhs >= _numberOfSectors)
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Lock bit region index cannot be higher than highest lock bit region index. lock bit range: {0} highest lock bit region index {1}", regionRanges[i], _numberOfSectors - 1)));
                            return true; //Error Stop Running
                        }

                        if (lhs > rhs)
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Lower lock bit region index cannot be higher than upper lock bit region index when defining a lock bit region range. lock bit region range: {0}", regionRanges[i])));
                            return true; //Error Stop Running
                        }

                        // Example: "0-3,3-5" fails because 3 <= 3, while "0-3,4-5" passes.
                        if (lhs <= highestIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Lock bit region ranges must be defined in ascending order and contain no duplicate or overlapping lock bit region ranges. lock bit range: {0}", regionRanges[i])));
                            return true; //Error Stop Running
                        }

                        highestIndex = rhs;
                        // Marks every sector in the inclusive range as protected, so "2-4" sets
                        // Regions[2], [3] and [4] to 0x00.
                        for (int j = lhs; j <= rhs; j++)
                        {
                            Regions[j] = 0x00;
                        }
                    }
                    else if (indexRegex.IsMatch(regionRanges[i])) //Region Index
                    {
                        int index;
                        if (!int.TryParse(regionRanges[i], out index))
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Error parsing lock bit region index. lock bit region index: {0}", regionRanges[i])));
                            return true; //Error Stop Running
                        }

                        if (index >= _numberOfSectors)
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Lock bit region index cannot be higher than highest lock bit region index. lock bit region index: {0} highest lock bit region index {1}", regionRanges[i], _numberOfSectors - 1)));
                            return true; //Error Stop Running
                        }

                        // Same ordering rule as for ranges: "5,2" fails at 2, since 2 <= 5.
                        if (index <= highestIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError(200, String.Format("Lock bit region indexes must be defined in ascending order and contain no duplicate or overlapping lock bit region ranges. lock bit range: {0}", regionRanges[i])));
                            return true; //Error Stop Running
                        }

                        highestIndex = index;
                        Regions[index] = 0x00;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(200, String.Format("Invalid lock bit region range definition \"{0}\" in lock bit region range Definition: {1} ", regionRanges[i], LockBits)));
                        return true; //Error Stop Running
                    }
                }
            }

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
}
