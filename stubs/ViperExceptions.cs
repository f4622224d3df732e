// Stand-in for the programmer host's SDK: the exception type and error codes the steps throw.
using System;

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        AlgoUnknownError,
        Config,
        DataCompareError,
        DeviceOperationFailed,
        DriverProgramError,
        DriverVerifyError,
        InvalidParameter,
        InvalidSetupData,
        OperationNotSupported,
        PerformanceError,
        ProgramFault,
        ReadDeviceError,
        ReadFault,
        RepeatFault,
        SecureFault,
        Verify,
        VerifyFault,
        WriteError,
        WriteTimeOut
    }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
            Code = code;
        }

        public ErrorCodes Code { get; }
    }
}
