// Stand-in for the programmer host's SDK: the SPI command description and the FPGA interface the steps
// talk through. AlgoFpgaApiv04 passes each command to the simulated chip (SimulatedMt35x.cs).
using System.Text;

namespace AlgoApi
{
    public enum ClockFrequency
    {
        MaximumSignalingRate,
        FastMode
    }

    /// <summary> One SPI command as the FPGA sends it: opcode, bus widths, address length, dummy cycles and
    /// the optional write sequence (poll command, count, masks). </summary>
    public class SQspiCommandParameters
    {
        public SQspiCommandParameters(string name, uint command, uint commandWidth, uint addressWidth, uint dataWidth,
                                      uint addressBytes, uint modeBytes, uint dummyCycles, uint ppCmd = 0, uint ppCmdCount = 0,
                                      uint ppAddrResetCmd = 0, uint ppNopCmd = 0, uint ppEndCmd = 0)
        {
            Name = name;
            Command = command;
            CommandWidth = commandWidth;
            AddressWidth = addressWidth;
            DataWidth = dataWidth;
            AddressBytes = addressBytes;
            ModeBytes = modeBytes;
            DummyCycles = dummyCycles;
            PpCmd = ppCmd;
            PpCmdCount = ppCmdCount;
            PpAddrResetCmd = ppAddrResetCmd;
            PpNopCmd = ppNopCmd;
            PpEndCmd = ppEndCmd;
        }

        public string Name { get; }
        public uint Command { get; }
        public uint CommandWidth { get; }
        public uint AddressWidth { get; }
        public uint DataWidth { get; }
        public uint AddressBytes { get; }
        public uint ModeBytes { get; }
        public uint DummyCycles { get; }
        public uint PpCmd { get; }
        public uint PpCmdCount { get; }
        public uint PpAddrResetCmd { get; }
        public uint PpNopCmd { get; }
        public uint PpEndCmd { get; }
    }

    public class spiApiResponse
    {
        public spiApiResponse(bool fail, string responseString, uint responseValue = 0)
        {
            Fail = fail;
            ResponseString = responseString;
            ResponseValue = responseValue;
        }

        public bool Fail { get; }
        public string ResponseString { get; }
        public uint ResponseValue { get; }
    }

    public interface IAlgoFpgaV04
    {
        ClockFrequency ClockSpeed { get; set; }
        spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint reads, uint length, out byte[] data);
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool waitReady = true, bool checkStatus = true);
        spiApiResponse EraseDevice(SQspiCommandParameters cmd, uint count, uint size, uint address, uint step);
        spiApiResponse EndVerifyData(int timeoutMs);
        void ResetCommandInterface();
        void SetPin(string pin, bool high);
        string CreateStringFromBuffer(string prefix, byte[] data);
    }

    public class AlgoFpgaApiv04 : IAlgoFpgaV04
    {
        private readonly SimulatedMt35x _chip;

        public AlgoFpgaApiv04(SimulatedMt35x chip)
        {
            _chip = chip;
        }

        public ClockFrequency ClockSpeed { get; set; }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint reads, uint length, out byte[] data)
        {
            return Response(_chip.Read((byte)cmd.Command, address, length, out data), cmd);
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool waitReady = true, bool checkStatus = true)
        {
            return Response(_chip.Write((byte)cmd.Command, address, data), cmd);
        }

        public spiApiResponse EraseDevice(SQspiCommandParameters cmd, uint count, uint size, uint address, uint step)
        {
            return Response(cmd.Command == 0xD8 && _chip.Erase(address, count, size), cmd);
        }

        public spiApiResponse EndVerifyData(int timeoutMs)
        {
            return _chip.TakeEraseResult() ? new spiApiResponse(false, "OK") : new spiApiResponse(true, "Timeout", 1);
        }

        public void ResetCommandInterface()
        {
        }

        public void SetPin(string pin, bool high)
        {
            _chip.SetPin(pin, high);
        }

        public string CreateStringFromBuffer(string prefix, byte[] data)
        {
            StringBuilder text = new StringBuilder(prefix);
            foreach (byte b in data)
            {
                text.Append($"{b:X2} ");
            }
            return text.ToString();
        }

        private static spiApiResponse Response(bool ok, SQspiCommandParameters cmd)
        {
            return ok ? new spiApiResponse(false, "OK") : new spiApiResponse(true, $"{cmd.Name} (0x{cmd.Command:X2}) failed", 1);
        }
    }
}
