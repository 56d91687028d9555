// The start: plays the programmer host's part for one algorithm on one simulated chip.
// dotnet run --project example -- ALGORITHM [options] STEP...   (see the README)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using DataIO.Viper.Host;

/// <summary>
/// Runs one algorithm's jobs against a simulated flash chip, acting as the host. RunSteps walks the
/// arguments in order, so options only affect the steps after them. The chip is created at the
/// first step and reused, so a read after a program sees the programmed contents. Each step builds
/// a fresh algorithm, which the sequencer's callback configures from the collected images and --set
/// values. The exit code is 0 when all steps pass, 1 when any fails, and 2 for usage, parse and
/// file errors.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // The algorithm name and at least one more argument are needed; a lone option with no step
        // still passes this check and runs nothing.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: ALGORITHM [--image REGION=FILE] [--regions 0,1] [--bce N] [--set [OWNER.]NAME=VALUE] [--chip-id 01,60,17] [--out DIR] STEP...");
            Console.Error.WriteLine("STEP: program | verify | read; options apply to the steps after them");
            return 2;
        }
        Trace.Listeners.Add(new ConsoleTraceListener());
        try
        {
            return RunSteps(args, FindAlgorithm(args[0])) ? 1 : 0;
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException)
        {
            // Only these exception types become exit code 2; a --set argument without '=' lands
            // here through the ArgumentOutOfRangeException that Key's Substring throws.
            Console.Error.WriteLine($"error: {e.Message}");
            return 2;
        }
    }

    /// <summary>
    /// Runs the steps in order on one simulated chip; true when a step failed.
    /// </summary>
    private static bool RunSteps(string[] args, Type algorithmType)
    {
        // This instance only supplies the default chip ID and the array size for the simulated
        // chip; each step creates its own.
        var probe = (BaseAlgo)Activator.CreateInstance(algorithmType);
        byte[] chipId = probe.ChipId;
        var images = new Dictionary<string, string>();
        var sets = new List<KeyValuePair<string, string>>();
        int[] regions = null;
        int bce = 0;
        string outDir = null;
        AlgoFpgaApiv04 hardware = null;
        bool failed = false;
        // Options accumulate: a repeated --image for the same region key replaces the file, and
        // each --set is appended and applied in order, so a later setting of the same name wins.
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                // --image 1=a.bin stores key "1" and file a.bin; the key is resolved to a region
                // only inside the step.
                case "--image": images[Key(args[++i])] = Value(args[i]); break;
                case "--regions": regions = args[++i].Split(',').Select(int.Parse).ToArray(); break;
                case "--bce": bce = int.Parse(args[++i]); break;
                case "--set": sets.Add(new KeyValuePair<string, string>(Key(args[++i]), Value(args[i]))); break;
                case "--chip-id": chipId = ParseBytes(args[++i]); break;
                case "--out": outDir = args[++i]; break;
                case "program":
                case "verify":
                case "read":
                    // Created once and kept for the rest of the run, sized NumUserPages times
                    // PageSize bytes, so a --chip-id after the first step no longer changes the
                    // chip.
                    hardware ??= new AlgoFpgaApiv04(new SimulatedFlashChip(FamilyOf(algorithmType), chipId,
                        probe.NumUserPages * probe.PageSize, DiesOf(algorithmType)));
                    var step = (HostStep)Enum.Parse(typeof(HostStep), args[i], true);
                    // A failing step sets failed for good; later steps still run.
                    failed |= !RunStep(algorithmType, hardware, step, bce, images, regions, sets, outDir);
                    break;
                default:
                    throw new ArgumentException($"unknown argument: {args[i]}");
            }
        }
        return failed;
    }

    private static bool RunStep(Type algorithmType, AlgoFpgaApiv04 hardware, HostStep step, int bce,
        Dictionary<string, string> imageFiles, int[] regions, List<KeyValuePair<string, string>> sets, string outDir)
    {
        Console.WriteLine($"== {step.ToString().ToLowerInvariant()} (bce {bce})");
        var algorithm = (BaseAlgo)Activator.CreateInstance(algorithmType);
        var images = new Dictionary<int, byte[]>();
        var sequencer = new HostSequencer(hardware) { Output = Console.Out };
        // images is passed empty and filled by the callback, which receives the algorithm instance
        // so region names resolve against it.
        JobResult result = sequencer.Run(algorithm, step, bce, images, regions, algo =>
        {
            foreach (var image in imageFiles)
            {
                images[RegionIndex(algo, image.Key)] = File.ReadAllBytes(image.Value);
            }
            foreach (var set in sets)
            {
                Configure(algo, set.Key, set.Value);
            }
        });

        foreach (var data in result.RegionData)
        {
            string name = algorithm.MemoryRegions[data.Key].Name;
            Console.WriteLine($"Read {name}: {data.Value.Length} bytes, CRC32 0x{Crc32(data.Value):X8}");
            if (outDir != null)
            {
                Directory.CreateDirectory(outDir);
                File.WriteAllBytes(Path.Combine(outDir, name + ".bin"), data.Value);
            }
        }
        // Listed after the job, so operations that copy device values into their configurables
        // during a read show those values.
        if (step == HostStep.Read)
        {
            foreach (var owner in ConfigurableOwners(algorithm))
            {
                foreach (PropertyInfo property in Configurables(owner.Value))
                {
                    Console.WriteLine($"{owner.Key}.{property.Name} = {Show(property.GetValue(owner.Value))}");
                }
            }
        }
        Console.WriteLine($"Device info: {result.DeviceInfo}");
        Console.WriteLine(result.Passed ? "PASSED" : "FAILED");
        return result.Passed;
    }

    /// <summary>
    /// Splits at the first '=': a=b=c gives key a and value b=c; without '=', Substring gets length
    /// -1 and throws.
    /// </summary>
    private static string Key(string assignment) => assignment.Substring(0, assignment.IndexOf('='));

    private static string Value(string assignment) => assignment.Substring(assignment.IndexOf('=') + 1);

    private static Type FindAlgorithm(string name)
    {
        // Only non-abstract BaseAlgo types qualify; a name matches the full type name or the part
        // after a dot, so two classes with one short name in different namespaces are reported as
        // ambiguous.
        Type[] candidates = typeof(MelmeTro.AlgoS25FL064L.AlgoS25FL064L).Assembly.GetTypes()
            .Where(t => typeof(BaseAlgo).IsAssignableFrom(t) && !t.IsAbstract)
            .Where(t => t.FullName == name || t.FullName.EndsWith("." + name)).ToArray();
        if (candidates.Length != 1)
        {
            throw new ArgumentException(candidates.Length == 0 ? $"no algorithm {name}"
                : $"{name} is ambiguous: {string.Join(", ", candidates.Select(t => t.FullName))}");
        }
        return candidates[0];
    }

    /// <summary>
    /// The chip family in the socket, from the algorithm's folder.
    /// </summary>
    private static ChipFamily FamilyOf(Type algorithmType)
    {
        // The checks run in order, so the FL064L namespace and FS512S subclasses are settled
        // before the trailing-P test; a namespace ending in S, such as MelmeTro.AlgoS25FL512S,
        // falls through to FlS.
        return algorithmType.Namespace.EndsWith("AlgoS25FL064L") ? ChipFamily.FlL
            : typeof(MelmeTro.AlgoS25FS512S.AlgoS25FS512S).IsAssignableFrom(algorithmType) ? ChipFamily.FsS
            : algorithmType.Namespace.EndsWith("P") ? ChipFamily.FlP : ChipFamily.FlS;
    }

    private static int DiesOf(Type algorithmType)
    {
        return typeof(MelmeTro.AlgoS70FL01GS.AlgoS70FL01GS).IsAssignableFrom(algorithmType) ? 2 : 1;
    }

    private static int RegionIndex(BaseAlgo algorithm, string region)
    {
        // A numeric key is taken as an index and range-checked below; any other key is a region
        // name, and an unknown name gives -1.
        int index = int.TryParse(region, out int number) ? number : algorithm.MemoryRegions.FindIndex(r => r.Name == region);
        if (index < 0 || index >= algorithm.MemoryRegions.Count)
        {
            throw new ArgumentException($"no region {region}");
        }
        return index;
    }

    /// <summary>
    /// The objects the user can configure: the algorithm, its regions and their operations, and the
    /// pre-region, post-region and erase operations.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, object>> ConfigurableOwners(BaseAlgo algorithm)
    {
        // The order is the algorithm, then each region followed by its operations and blank-check
        // operations, then the pre-region, post-region and erase operations; nulls are dropped and
        // Distinct keeps one entry per object.
        var owners = new List<object> { algorithm };
        foreach (MemoryRegionV4 region in algorithm.MemoryRegions)
        {
            owners.Add(region);
            owners.AddRange(region.Operations);
            owners.AddRange(region.BlankCheckOperation);
        }
        owners.AddRange(algorithm.PreRegionOperations);
        owners.AddRange(algorithm.PostRegionOperations);
        owners.Add(algorithm.EraseOperation);
        return owners.Where(o => o != null).Distinct()
            .Select(o => new KeyValuePair<string, object>(o is MemoryRegionV4 r ? r.Name : o is IOperation op ? op.Name : o.GetType().Name, o));
    }

    private static IEnumerable<PropertyInfo> Configurables(object owner)
    {
        return owner.GetType().GetProperties().Where(p => p.GetCustomAttribute<ConfigurableAttribute>() != null);
    }

    /// <summary>
    /// Sets the configurable NAME of every owner that has it, or OWNER.NAME of that owner only.
    /// </summary>
    private static void Configure(BaseAlgo algorithm, string name, string value)
    {
        bool found = false;
        // The last dot splits owner from property, so an owner name may itself contain dots:
        // A.B.Size targets owner A.B.
        int dot = name.LastIndexOf('.');
        string ownerName = dot < 0 ? null : name.Substring(0, dot);
        string propertyName = name.Substring(dot + 1);
        foreach (var owner in ConfigurableOwners(algorithm).Where(o => ownerName == null || o.Key == ownerName))
        {
            foreach (PropertyInfo property in Configurables(owner.Value).Where(p => p.Name == propertyName))
            {
                // A SpecialFeature property is changed through its Value rather than replaced, so
                // the owner keeps the same feature object.
                if (property.GetValue(owner.Value) is SpecialFeature feature)
                {
                    feature.Value = ParseNumber(value);
                }
                else
                {
                    property.SetValue(owner.Value, Convert(property.PropertyType, value));
                }
                found = true;
            }
        }
        if (!found)
        {
            throw new ArgumentException($"no configurable {name}");
        }
    }

    private static object Convert(Type type, string text)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(byte[])) return ParseBytes(text);
        // A hex enum value is turned into decimal text so Enum.Parse accepts it: 0x06 becomes "6".
        // This prefix check is case-sensitive.
        if (type.IsEnum) return Enum.Parse(type, text.StartsWith("0x") ? ParseNumber(text).ToString() : text, true);
        // Other types go through a long, so a value outside the target's range, such as 300 for a
        // byte, makes ChangeType throw OverflowException.
        return System.Convert.ChangeType(ParseNumber(text), type);
    }

    private static long ParseNumber(string text)
    {
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.Parse(text.Substring(2), NumberStyles.HexNumber)
            : long.Parse(text);
    }

    private static byte[] ParseBytes(string text)
    {
        // Every token is hex with or without 0x: "01,60,17" gives 0x01, 0x60, 0x17, and "10" means
        // 0x10, not ten.
        return text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(b => byte.Parse(b.StartsWith("0x") ? b.Substring(2) : b, NumberStyles.HexNumber)).ToArray();
    }

    private static string Show(object value)
    {
        return value switch
        {
            byte b => $"0x{b:X2}",
            SpecialFeature feature => $"0x{feature.Value:X2}",
            byte[] bytes => string.Join(",", bytes.Select(x => x.ToString("X2"))),
            IEnumerable list and not string => string.Join(",", list.Cast<object>()),
            _ => value?.ToString() ?? "",
        };
    }

    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
            {
                // -(int)(crc & 1) is all ones when the low bit is set and zero otherwise, so the
                // reflected CRC-32 polynomial 0xEDB88320 is applied only on a set bit.
                crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
        }
        // Standard CRC-32, with an initial value and final inversion of all ones; empty data gives
        // 0.
        return ~crc;
    }
}
