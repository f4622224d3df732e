/*
 * Test helpers that run the algorithm through the example's job runner. They build a runner from
 * "Name=Value" settings over a given or fresh simulated chip, build a bare algorithm after Init,
 * and find a post-region step by its type. They also capture what an action writes to the console
 * and supply a fixed 64-byte OTP image. The console capture swaps the process-wide output.
 */
using System;
using System.IO;
using AlgoApi;
using AlgoLorririaMT35X;
using AlgoLorririaMT35X.Example;
using Xunit;

// The steps log to the console, which some tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mt35X.Tests
{
    /// <summary> Runs the algorithm the way the example does: the host's job runner over a fresh chip. </summary>
    internal static class Host
    {
        public static HostJobRunner Runner(SimulatedMt35x chip, params string[] settings)
        {
            // TextWriter.Null discards the job log, so tests read the runner's properties instead.
            HostJobRunner runner = new HostJobRunner(chip, TextWriter.Null);
            foreach (string setting in settings)
            {
                // Each setting is split at its first '=' only. A setting without '=' throws on
                // pair[1].
                string[] pair = setting.Split('=', 2);
                runner.Set(pair[0], pair[1]);
            }
            return runner;
        }

        public static HostJobRunner Runner(params string[] settings)
        {
            return Runner(new SimulatedMt35x(), settings);
        }

        /// <summary> An algorithm after Init, over a fresh chip. </summary>
        public static AlgoMt35X Algo(bool bootInDdr8Mode = false, SimulatedMt35x chip = null)
        {
            // BootInDdr8Mode is set in the initializer, so Init already sees it.
            AlgoMt35X algo = new AlgoMt35X { FpgaApi = new AlgoFpgaApiv04(chip ?? new SimulatedMt35x()), BootInDdr8Mode = bootInDdr8Mode };
            algo.Init();
            return algo;
        }

        /// <summary>
        /// Returns the first post-region step of type T. When there is none, it throws an
        /// InvalidOperationException naming T.
        /// </summary>
        public static T Step<T>(AlgoMt35X algo)
        {
            foreach (object step in algo.PostRegionOperations)
            {
                if (step is T found) return found;
            }
            throw new InvalidOperationException(typeof(T).Name);
        }

        public static string Console(Action action)
        {
            TextWriter saved = System.Console.Out;
            StringWriter log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // The saved output is restored even when the action throws. In that case the
                // exception propagates and no text is returned.
                System.Console.SetOut(saved);
            }
            return log.ToString();
        }

        public static byte[] OtpImage()
        {
            byte[] image = new byte[64];
            // The bytes run 0x40, 0x41, up to 0x7F.
            for (int i = 0; i < image.Length; i++) image[i] = (byte)(0x40 + i);
            return image;
        }
    }
}
