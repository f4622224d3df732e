// The start: runs the algorithm's jobs on one simulated chip, with the user's own settings and OTP image.
using System;
using System.IO;
using System.Linq;
using AlgoApi;

namespace AlgoLorririaMT35X.Example
{
    public static class Program
    {
        /// <summary>
        /// An argument equal to one of these words runs that job.
        /// </summary>
        private static readonly string[] Jobs = { "program", "verify", "read", "parallel" };

        /// <summary> [Name=Value ...] [otp=FILE] [regions=LIST] JOB [Name=Value ...] [JOB ...] </summary>
        public static int Main(string[] args)
        {
            // Nothing runs without at least one job word. Such a call prints the usage text and
            // exits with 2.
            if (!args.Any(a => Jobs.Contains(a)))
            {
                Console.WriteLine("usage: [Name=Value ...] [otp=FILE] [regions=LIST] program|verify|read|parallel [...]");
                return 2;
            }

            HostJobRunner runner = new HostJobRunner(new SimulatedMt35x());
            bool allRan = true;
            // Arguments take effect in order, so a setting, OTP image or region list applies only
            // to the jobs after it. In "program Foo=1 verify", only verify gets Foo=1.
            foreach (string arg in args)
            {
                // The split is at the first '=', so a value may itself contain '='. An argument
                // without '=' must be a job word.
                int eq = arg.IndexOf('=');
                string name = eq < 0 ? arg : arg.Substring(0, eq);
                string value = eq < 0 ? null : arg.Substring(eq + 1);
                if (name == "otp")
                {
                    // The file is read when its argument is reached. A missing file throws before
                    // any later job runs.
                    runner.OtpImage = File.ReadAllBytes(value);
                }
                else if (name == "regions")
                {
                    // For example, "regions=0,1" gives [0, 1]. "regions=" gives an empty array,
                    // which replaces the runner's default region list.
                    runner.Regions = value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                }
                else if (value != null)
                {
                    runner.Set(name, value);
                }
                else if (Jobs.Contains(arg))
                {
                    // A failed job makes the exit code 1, but the jobs after it still run.
                    allRan &= runner.Run(arg);
                }
                else
                {
                    Console.WriteLine($"Unknown job: {arg}");
                    // Jobs before the unknown word have already run, and the chip summary is not
                    // printed.
                    return 2;
                }
            }

            PrintChip(runner.Chip);
            return allRan ? 0 : 1;
        }

        private static void PrintChip(SimulatedMt35x chip)
        {
            Console.WriteLine("=== chip ===");
            Console.WriteLine($"Status register       : 0x{chip.Status:X2}");
            Console.WriteLine($"NV configuration      : {Convert.ToHexString(chip.NvConfig)}");
            // Only bytes 0 to 63 are shown as data, because byte 64 is the control byte printed on
            // the next line.
            Console.WriteLine($"OTP page              : {Convert.ToHexString(chip.Otp, 0, 64)}");
            Console.WriteLine($"OTP control byte      : 0x{chip.Otp[64]:X2}");
            Console.WriteLine($"Sector protection     : 0x{chip.SectorProtection:X4}");
            Console.WriteLine($"Password              : {Convert.ToHexString(chip.Password)}");
            Console.Write("Lock bits             :");
            // The lock bytes are printed as runs of equal values. For example, all 256 at FF print
            // " 0-255=FF". With sector 3 at 00, they print " 0-2=FF 3-3=00 4-255=FF".
            for (int start = 0, end; start < chip.LockBytes.Length; start = end)
            {
                // The empty loop only moves end to the first byte that differs from the one at
                // start.
                for (end = start; end < chip.LockBytes.Length && chip.LockBytes[end] == chip.LockBytes[start]; end++)
                {
                }
                Console.Write($" {start}-{end - 1}={chip.LockBytes[start]:X2}");
            }
            Console.WriteLine();
            // The count of sectors that an erase has reached since the chip was created.
            Console.WriteLine($"Sectors erased        : {chip.Erased.Count(e => e)}");
        }
    }
}
