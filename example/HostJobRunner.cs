// The host's part: runs the algorithm's jobs on one chip the way the programmer host does, for the example
// and the tests alike.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoLorririaMT35X.Example
{
    public class HostJobRunner
    {
        /// <summary>
        /// Where every progress line of a job goes. A null output given to the constructor falls
        /// back to Console.Out.
        /// </summary>
        private readonly TextWriter _out;
        /// <summary>
        /// Settings by property name, kept for the runner's whole life. Setting the same name again
        /// replaces the old value. Every later Run applies them to its fresh algorithm and to that
        /// algorithm's steps.
        /// </summary>
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();

        /// <summary>
        /// The chip is shared by every job this runner runs, so its nonvolatile state carries over
        /// from one job to the next.
        /// </summary>
        public HostJobRunner(SimulatedMt35x chip, TextWriter output = null)
        {
            Chip = chip;
            _out = output ?? Console.Out;
        }

        public SimulatedMt35x Chip { get; }
        /// <summary> The OTP image (region 1), or null for none. </summary>
        public byte[] OtpImage { get; set; }
        /// <summary> The enabled regions; null takes region 0, and 1 when an OTP image is given. </summary>
        public int[] Regions { get; set; }
        /// <summary> The last job's algorithm, validation errors, stop message, record and OTP read. </summary>
        public AlgoMt35X Algo { get; private set; }
        /// <summary>
        /// This is the collection handed to Validate, so it holds that job's messages even when the
        /// job went on to run. Each Run replaces it.
        /// </summary>
        public Collection<DriverValidationError> Errors { get; private set; }
        public string Stopped { get; private set; }
        public string Record { get; private set; }
        public byte[] OtpRead { get; private set; }

        /// <summary> A user setting for the jobs that follow: a public property of the algorithm or its steps. </summary>
        public void Set(string name, string value)
        {
            _settings[name] = value;
        }

        /// <summary> Runs program, verify, read or parallel; true when the job ran through. </summary>
        public bool Run(string job)
        {
            // Only the chip, the settings, OtpImage and Regions survive between jobs. Stopped and
            // OtpRead are cleared here, and Algo, Errors and Record are replaced further down.
            _out.WriteLine($"=== {job} ===");
            Stopped = null;
            OtpRead = null;
            Algo = new AlgoMt35X { FpgaApi = new AlgoFpgaApiv04(Chip) };
            // Settings are applied before Init, so Init already sees the algorithm's own
            // properties. JobProcessEnum is assigned after this call, so a setting of that name is
            // always overwritten.
            Apply(Algo);
            // Only "verify" gives 1. The program, read and parallel jobs all give 0.
            Algo.JobProcessEnum = job == "verify" ? 1 : 0;
            Algo.Init();
            // Steps exist only after Init, so settings are applied to them in a second pass. Apply
            // skips a null target, so a missing EraseOperation does no harm. The Set2 lists get no
            // settings.
            foreach (IRun step in Algo.PreRegionOperations.Concat(Algo.PostRegionOperations).Append(Algo.EraseOperation))
            {
                Apply(step);
            }
            if (OtpImage != null)
            {
                // The image is added after Init and before Validate, so validation sees it as the
                // data for region 1.
                Algo.MemoryRanges.Add(new MemoryRange(1, OtpImage));
            }

            Collection<DriverValidationError> errors = new Collection<DriverValidationError>();
            Errors = errors;
            try
            {
                // A job stops when Validate reports failure or leaves any error in the collection.
                // If Validate returns true with no errors, Stopped becomes the empty string rather
                // than null, and Run still returns false.
                if (Algo.Validate(ref errors) || errors.Count > 0)
                {
                    Stopped = string.Join(Environment.NewLine, errors.Select(e => e.Message));
                    _out.WriteLine("Validation errors:" + Environment.NewLine + Stopped);
                }
                else if (job == "read")
                {
                    // A read job builds no operation queue. It powers the chip up and runs the
                    // read steps directly.
                    Chip.PowerUp();
                    ReadDevice();
                }
                else
                {
                    // With no Regions set, the default is region 0 alone, or regions 0 and 1 when
                    // an OTP image is given. An explicitly empty array is passed through
                    // unchanged.
                    int[] regions = Regions ?? (OtpImage != null ? new[] { 0, 1 } : new[] { 0 });
                    ExecutionFlowType flow = job == "parallel" ? ExecutionFlowType.Parallel : ExecutionFlowType.Single;
                    Queue<DriverOperation> queue = Algo.ConstructOperationQueue(flow, regions);
                    _out.WriteLine("Queue:");
                    foreach (DriverOperation op in queue)
                    {
                        // The queue is printed before any operation runs. For example, a program
                        // operation over both regions prints as "MemoryProgram  regions 0,1", with
                        // the name left blank when the operation has no step.
                        _out.WriteLine($"  {op.Type} {op.Operation?.Name}{(op.Regions == null ? "" : " regions " + string.Join(",", op.Regions))}");
                    }
                    // Power-up reloads the chip's volatile state from its nonvolatile state. Each
                    // job therefore starts as after a power cycle, while nonvolatile changes made
                    // by earlier jobs remain.
                    Chip.PowerUp();
                    foreach (DriverOperation op in queue)
                    {
                        Execute(op);
                    }
                }
            }
            catch (ViperException e)
            {
                Stopped = e.Message;
                _out.WriteLine($"Job stopped: {e.Message}");
            }

            // The record is collected even after validation errors or a stopped job.
            Record = Algo.CollectDeviceInfo();
            return Stopped == null;
        }

        /// <summary>
        /// Erase-verify and program operations are carried out region by region through Consume.
        /// The runner performs no other region work of its own: those types are only logged.
        /// </summary>
        private void Execute(DriverOperation op)
        {
            switch (op.Type)
            {
                case DriverOperationType.OperationExecution:
                case DriverOperationType.MemoryErase:
                    // RunStep skips a null or disabled step, so an operation without a step does
                    // nothing here.
                    RunStep(op.Operation);
                    break;
                case DriverOperationType.MemoryEraseVerify:
                    foreach (int index in op.Regions)
                    {
                        MemoryRegionV4 region = (MemoryRegionV4)Algo.MemoryRegions[index];
                        // Each blank-check operation of the region is fed the same full-region
                        // image that Consume builds.
                        foreach (IRepeatDataV3 check in region.BlankCheckOperation)
                        {
                            Consume(check, region, index);
                        }
                    }
                    break;
                case DriverOperationType.MemoryProgram:
                    foreach (int index in op.Regions)
                    {
                        MemoryRegionV4 region = (MemoryRegionV4)Algo.MemoryRegions[index];
                        // The consumers keep the region's operation order. Operations that do not
                        // consume data are never run by this case.
                        List<IConsumeData> consumers = region.Operations.OfType<IConsumeData>().ToList();
                        // Writing operations run only in the program job, then the others verify.
                        if (Algo.Parameters.JobOperation == JobOperation.ProgramVerify)
                        {
                            consumers.Where(c => c.ModifiesDevice).ToList().ForEach(c => Consume(c, region, index));
                        }
                        consumers.Where(c => !c.ModifiesDevice).ToList().ForEach(c => Consume(c, region, index));
                    }
                    break;
                default:
                    _out.WriteLine($"-- {op.Type} (host's own region work)");
                    break;
            }
        }

        /// <summary>
        /// A null or disabled step is skipped without a log line.
        /// </summary>
        private void RunStep(IRun step)
        {
            if (step != null && step.Enabled)
            {
                _out.WriteLine($"-- {step.Name}");
                step.Run();
            }
        }

        private void Consume(IConsumeData operation, MemoryRegionV4 region, int index)
        {
            if (!operation.Enabled)
            {
                return;
            }
            _out.WriteLine($"-- {operation.Name} ({region.Name})");
            // The image always covers the whole region, NumberOfSlices times SliceSize bytes,
            // prefilled with the erased value. For example, a 64-byte range in a 256-byte region
            // leaves bytes 64 to 255 erased. Data longer than the region is cut off at the
            // region's end.
            byte[] image = Enumerable.Repeat(region.ErasedValue, (int)(region.NumberOfSlices * region.SliceSize)).ToArray();
            // Only the first range for this region index is used. A second range with the same
            // index is ignored.
            MemoryRange range = Algo.MemoryRanges.FirstOrDefault(r => r.MemoryRegionIndex == index);
            if (range != null)
            {
                Array.Copy(range.Data, image, Math.Min(range.Data.Length, image.Length));
            }
            MultiSlice slice = new MultiSlice(image);
            // The whole region goes through as one slice at offset 0, in the fixed order
            // BeginRange, BeginWrite, EndWrite, EndRange.
            operation.BeginRange(region, 0);
            operation.BeginWrite(slice);
            operation.EndWrite(slice);
            operation.EndRange();
        }

        /// <summary> The read job: the ID check, the post-region steps and the OTP region's read. </summary>
        private void ReadDevice()
        {
            // The job operation is set before any step runs, so every step sees a read job.
            Algo.Parameters.JobOperation = JobOperation.ReadDevice;
            // Only the first pre-region step runs, so an empty pre-region list throws here.
            RunStep(Algo.PreRegionOperations[0]);
            foreach (IRun step in Algo.PostRegionOperations)
            {
                RunStep(step);
            }
            // Region 1 is taken as the OTP region.
            MemoryRegionV4 otp = (MemoryRegionV4)Algo.MemoryRegions[1];
            foreach (IProduceData reader in otp.Operations.OfType<IProduceData>())
            {
                _out.WriteLine($"-- {reader.Name} ({otp.Name})");
                // Each reader gets a fresh buffer the size of the region. When there are several
                // readers, OtpRead keeps the last one's bytes.
                OtpRead = new byte[otp.NumberOfSlices * otp.SliceSize];
                reader.BeginRange(otp, 0);
                reader.Read(new MultiSlice(OtpRead));
                reader.EndRange();
                _out.WriteLine("OTP page: " + Convert.ToHexString(OtpRead));
            }
            _out.WriteLine("Settings as read:");
            foreach (IRun step in Algo.PostRegionOperations)
            {
                // Only properties marked Configurable are printed, each as its step holds it after
                // the read.
                foreach (PropertyInfo property in step.GetType().GetProperties().Where(p => p.GetCustomAttribute<ConfigurableAttribute>() != null))
                {
                    object value = property.GetValue(step);
                    // For example, the byte 5 prints as "0x05", a byte array {0x12, 0xAB} prints
                    // as "12AB", and a null value prints as nothing.
                    string text = value is byte[] bytes ? Convert.ToHexString(bytes) : value is byte b ? $"0x{b:X2}" : $"{value}";
                    _out.WriteLine($"  {step.GetType().Name}.{property.Name} = {text}");
                }
            }
        }

        private void Apply(object target)
        {
            foreach (KeyValuePair<string, string> setting in _settings)
            {
                // The lookup is by exact, case-sensitive name among public instance properties. A
                // misspelt name, or a property without a public setter, is skipped silently. A
                // name that both the algorithm and a step carry sets both.
                PropertyInfo property = target?.GetType().GetProperty(setting.Key, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.SetMethod != null && property.SetMethod.IsPublic)
                {
                    property.SetValue(target, Parse(setting.Value, property.PropertyType));
                }
            }
        }

        /// <summary> bool; numbers in decimal or 0x hex; enum names; byte arrays in hex; strings. </summary>
        private static object Parse(string value, Type type)
        {
            // Parse errors are not caught here. A bad value throws out of Run.
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(byte[])) return Convert.FromHexString(value);
            // Enum.Parse is case-sensitive here and also accepts a number given as text.
            if (type.IsEnum) return Enum.Parse(type, value);
            // Both "0x" and "0X" mark hex. For example, "0x1F" becomes 31. Convert.ChangeType then
            // narrows to the property's type and throws on overflow, as "300" would for a byte.
            long number = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(value.Substring(2), 16) : long.Parse(value);
            return Convert.ChangeType(number, type);
        }
    }
}
