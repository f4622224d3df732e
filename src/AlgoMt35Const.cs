namespace AlgoLorririaMT35X
{
    /// <summary>
    /// MT35X addresses and sizes.
    /// </summary>
    public static class AlgoMt35Const
    {
        public const uint OTP_ARRAY_CONTROL_BYTE_ADDRESS = 64;
        public const int PASSWORD_BYTE_COUNT = 8;
    }
}
