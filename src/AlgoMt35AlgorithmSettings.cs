/*
 * Holds the settings shared by the MT35 operation steps. These are a back-reference to the owning
 * AlgoMt35X object, which steps read for the OTP file flag and the password, plus register
 * snapshots and status text recorded before and after programming. Every step object receives the
 * same instance, so a value one step records is visible to later steps.
 */
using System.Xml.Serialization;
using DataIO.Logger;
using AlgoFoundation;
using AlgoApi;
using ViperExceptions;
using AlgoDioBase;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoLorririaMT35X
{
    public class AlgoMt35AlgorithmSettings : AlgoDioBase.StdSpiAlgorithmSettings
    {
        public AlgoMt35X Ref;
        /// <summary>
        /// Unlike the arrays set below, these two are not assigned in the constructor, so they stay
        /// null until set.
        /// </summary>
        public byte[] ValueVolatileConfRegister { get; set; }
        public byte[] ChipIdMask { get; set; }
        public byte[] ConfigRegisterBeforeProgramming { get; set; }
        public byte[] ConfigRegisterAfterProgramming { get; set; }
        public byte OtpLockBeforeProgramming { get; set; }
        public byte OtpLockAfterProgramming { get; set; }
        public string NvLockBitsAfterProgramming { get; set; }
        public string PasswordProtected { get; set; }
        public byte SectorProtSecRegBeforeProgramming { get; set; }
        public byte SectorProtSecRegAfterProgramming { get; set; }
        public byte ProtectManageRegBeforeProgramming { get; set; }
        public byte ProtectManageRegAfterProgramming { get; set; }
        public AlgoMt35AlgorithmSettings(AlgoMt35X classRef)
            : base()
        {
            Ref = classRef;
            // Indexed directly by non-volatile register address 0–7; the configuration verify step
            // stores into addresses 0, 1, 3, 5, 6 and 7.
            ConfigRegisterBeforeProgramming = new byte[8];
            ConfigRegisterAfterProgramming = new byte[8];
            this.OtpLockBeforeProgramming = 0x00;
            this.OtpLockAfterProgramming = 0x00;
            this.SectorProtSecRegBeforeProgramming = 0x00;
            this.SectorProtSecRegAfterProgramming = 0x00;
            this.ProtectManageRegBeforeProgramming = 0xFF;
            this.ProtectManageRegAfterProgramming = 0xFF;
            this.NvLockBitsAfterProgramming = "NOT ENABLED";
            this.PasswordProtected = "Password is NOT Protected";
        }

    }

}
