/*
 * Builds the OTP memory region and attaches the operations that write, read and verify it, plus a
 * separate blank check.
 */
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.Generic;


namespace AlgoLorririaMT35X
{
    public class AlgoMt35Otp : MemoryRegionV4
    {
         public AlgoMt35Otp(
             string name,
             IDictionary<string, string> regionFeature,
             AlgoFpgaApiv04 api
             , AlgoMt35AlgorithmSettings parameters) : base(name, 1, 64, 0, 0xFF, 64, false, 0, regionFeature)

        {
            Operations.Add(new OtpWriteOperation(api, parameters));
            Operations.Add(new OtpReadOperation(api, parameters));
            Operations.Add(new OtpVerifyOperation(api, parameters));
            // The blank check goes into its own list, apart from the write, read and verify
            // operations added above.
            BlankCheckOperation.Add(new OtpBlankCheckOperation(api, parameters));
        }
    }
}
