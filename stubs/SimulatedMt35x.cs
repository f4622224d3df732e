// Stand-in for the device: a plain simulated MT35XU256 that answers the commands the steps send from its
// own state. The main array's data is not kept (the host's flash operation programs it); its erases are.
using System;
using System.Linq;

namespace AlgoApi
{
    public class SimulatedMt35x
    {
        public const uint SectorSize = 0x20000;
        public const int SectorCount = 256;

        private bool _eraseFailed;
        private bool _selectLow;

        public SimulatedMt35x(byte[] jedecId = null, byte[] uniqueId = null)
        {
            JedecId = jedecId ?? new byte[] { 0x2C, 0x5B, 0x19, 0x10, 0x41, 0x00 };
            UniqueId = uniqueId ?? Enumerable.Range(0x30, 14).Select(i => (byte)i).ToArray();
            PowerUp();
        }

        public byte[] JedecId { get; }
        public byte[] UniqueId { get; }
        public byte Status { get; private set; }
        public byte[] NvConfig { get; } = { 0xFF, 0x1F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        public byte[] VolatileConfig { get; private set; }
        /// <summary> 64 OTP bytes, then the control byte at 64. </summary>
        public byte[] Otp { get; } = Enumerable.Repeat((byte)0xFF, 65).ToArray();
        public ushort SectorProtection { get; private set; } = 0xFFFF;
        public byte ProtectionManagement { get; private set; } = 0xFF;
        public byte[] Password { get; } = Enumerable.Repeat((byte)0xFF, 8).ToArray();
        public byte[] LockBytes { get; } = Enumerable.Repeat((byte)0xFF, SectorCount).ToArray();
        public bool[] Erased { get; } = new bool[SectorCount];
        public bool FourByteMode { get; private set; }
        public bool Unlocked { get; private set; }
        /// <summary> Clock bursts framed by EX1 low, then high (the interface recovery). </summary>
        public int RecoveryBursts { get; private set; }

        public bool PasswordProtectionMode => (SectorProtection & 0x04) == 0;

        /// <summary> Power-up: the volatile state is loaded from the nonvolatile state. </summary>
        public void PowerUp()
        {
            FourByteMode = false;
            Unlocked = false;
            VolatileConfig = (byte[])NvConfig.Clone();
        }

        public bool Read(byte opcode, uint address, uint length, out byte[] data)
        {
            byte[] source;
            switch (opcode)
            {
                case 0x9F: source = JedecId.Concat(UniqueId).ToArray(); address = 0; break;
                case 0x70: source = new[] { (byte)(0x80 | (FourByteMode ? 1 : 0)) }; address = 0; break;
                case 0x85: source = VolatileConfig; break;
                case 0xB5: source = NvConfig; break;
                case 0x05: source = new[] { Status }; address = 0; break;
                case 0x4B: source = Otp; break;
                case 0x2D: source = BitConverter.GetBytes(SectorProtection); address = 0; break;
                case 0x2B: source = new[] { ProtectionManagement }; address = 0; break;
                case 0x27: source = Password; address = 0; break;
                case 0xA7: source = new[] { (byte)(!PasswordProtectionMode || Unlocked ? 1 : 0) }; address = 0; break;
                case 0xE2: source = new[] { LockBytes[Math.Min(address / SectorSize, SectorCount - 1)] }; address = 0; break;
                default: data = Array.Empty<byte>(); return false;
            }
            data = source.Skip((int)address).Take((int)length).ToArray();
            return data.Length == length;
        }

        /// <summary>
        /// No case here checks for a write enable, unlike a real SPI NOR flash. A real device
        /// ignores program, erase and register writes unless a write enable command came first.
        /// </summary>
        public bool Write(byte opcode, uint address, byte[] data)
        {
            switch (opcode)
            {
                case 0xB7: FourByteMode = true; return true;
                case 0x81: return Store(VolatileConfig, address, data, false);
                case 0xB1: return Store(NvConfig, address, data, false);
                case 0x01: Status = (byte)(data[0] & 0xFC); return true;
                // Once control bit 0 is 0 the OTP array takes no more programming.
                case 0x42: return (Otp[64] & 0x01) == 0 || Store(Otp, address, data, true);
                case 0x2C: SectorProtection &= (ushort)(data[0] | (data.Length > 1 ? data[1] << 8 : 0xFF00)); return true;
                case 0x68: ProtectionManagement &= data[0]; return true;
                case 0x28: return Store(Password, 0, data, true);
                case 0x29: Unlocked = data.SequenceEqual(Password); return true;
                case 0xE3:
                    if (address / SectorSize >= SectorCount) return false;
                    LockBytes[address / SectorSize] = 0x00;
                    return true;
                case 0xE4:
                    if (PasswordProtectionMode && !Unlocked) return false;
                    Array.Fill(LockBytes, (byte)0xFF);
                    return true;
                default: return false;
            }
        }

        /// <summary> Erases count sectors from the address; a locked sector fails the next EndVerifyData. </summary>
        public bool Erase(uint address, uint count, uint size)
        {
            for (uint a = address; a < address + count * size; a += SectorSize)
            {
                uint sector = a / SectorSize;
                if (sector >= SectorCount) return false;
                if (LockBytes[sector] == 0x00) _eraseFailed = true;
                else Erased[sector] = true;
            }
            return true;
        }

        public bool TakeEraseResult()
        {
            bool ok = !_eraseFailed;
            _eraseFailed = false;
            return ok;
        }

        public void SetPin(string pin, bool high)
        {
            if (pin != "EX1") return;
            if (high && _selectLow) RecoveryBursts++;
            _selectLow = !high;
        }

        /// <summary> Programming only clears bits (1 to 0). </summary>
        private static bool Store(byte[] target, uint address, byte[] data, bool clearOnly)
        {
            if (address + data.Length > target.Length) return false;
            for (int i = 0; i < data.Length; i++)
            {
                target[address + i] = clearOnly ? (byte)(target[address + i] & data[i]) : data[i];
            }
            return true;
        }
    }
}
