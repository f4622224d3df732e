namespace AlgoLorririaMT35X
{
    /// <summary>
    /// MT35X command opcodes the steps send.
    /// </summary>
    public static class Mt35Cmd
    {
        public const byte READ_STATUS_REGISTER = 0x05;
        public const byte WRITE_STATUS_REGISTER = 0x01;
        public const byte READ_OTP_ARRAY_CONTROL_BYTE = 0x4B;
        public const byte WRITE_OTP_ARRAY_CONTROL_WORD = 0x42;
        public const byte READ_PASSWORD = 0x27;
        public const byte READ_SECTOR_PROTECTION = 0x2D;
        public const byte READ_PROTECTION_MANAGEMENT_REGISTER = 0x2B;
        public const byte PROGRAM_PROTECTION_MANAGEMENT_REGISTER = 0x68;

        /// <summary> Number of lines a command phase uses. </summary>
        public enum CommandBusWidth
        {
            X1 = 1
        }
    }
}
