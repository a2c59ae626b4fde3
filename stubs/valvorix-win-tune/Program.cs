// Stand-in for valvorix-win-tune.exe, the bundled native helper that reads the CPU's registers
// through the PawnIO driver. This build has no driver: it reports only what /proc/cpuinfo shows.
// /proc/cpuinfo tells no core types, so every core is a P core; all it cannot read (power,
// temperature, limits by core count, board) is null. Any failure goes to standard error with a
// non-zero exit, as the real helper does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Program
{
    private static int Main(string[] args)
    {
        var serializer = new JavaScriptSerializer();
        try
        {
            switch (string.Join(" ", args))
            {
                case "monitor -telemetry":
                    // One frame a line, about once a second, until the process is killed.
                    while (true)
                    {
                        var processors = ReadProcessors();
                        var cores = Cores(processors);
                        Console.WriteLine(serializer.Serialize(new
                        {
                            threads = processors.Select(cpu => new { cpu = int.Parse(cpu["processor"], CultureInfo.InvariantCulture), kind = "P", mhz = Mhz(cpu) }),
                            coreOf = processors.ToDictionary(cpu => cpu["processor"], cpu => cores.IndexOf(CoreKey(cpu))),
                            watts = (double?)null,
                            tempC = (double?)null
                        }));
                        Console.Out.Flush();
                        Thread.Sleep(1000);
                    }
                case "hardware-details":
                {
                    var processors = ReadProcessors();
                    Console.WriteLine(serializer.Serialize(new { model = Field(processors[0], "model name"), logical = processors.Count, cores = Cores(processors).Count }));
                    return 0;
                }
                case "snapshot":
                {
                    var processors = ReadProcessors();
                    Console.WriteLine(serializer.Serialize(new
                    {
                        logical = processors.Count,
                        model = Field(processors[0], "model name"),
                        board = (string)null,
                        p = new { count = Cores(processors).Count, nowByCount = (double[])null },
                        e = new { count = 0, nowByCount = (double[])null },
                        power = (object)null
                    }));
                    return 0;
                }
                default:
                    Console.Error.WriteLine("Unknown command: " + string.Join(" ", args));
                    return 2;
            }
        }
        catch (IOException failure)
        {
            Console.Error.WriteLine("Cannot read /proc/cpuinfo: " + failure.Message);
            return 1;
        }
    }

    // Each block of /proc/cpuinfo describes one logical CPU as "name : value" lines.
    private static List<Dictionary<string, string>> ReadProcessors()
    {
        var processors = new List<Dictionary<string, string>>();
        foreach (var block in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = new Dictionary<string, string>();
            foreach (var line in block.Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (fields.ContainsKey("processor")) processors.Add(fields);
        }
        if (processors.Count == 0) throw new IOException("no processor listed");
        return processors;
    }

    // Cores in first-seen order; a core's number is its index here.
    private static List<string> Cores(List<Dictionary<string, string>> processors)
    {
        return processors.Select(CoreKey).Distinct().ToList();
    }

    // A core is a (physical id, core id) pair, so cores of two sockets stay apart; a CPU listed
    // without a core id is a core of its own.
    private static string CoreKey(Dictionary<string, string> cpu)
    {
        var core = Field(cpu, "core id");
        return core == null ? "cpu " + cpu["processor"] : Field(cpu, "physical id") + "/" + core;
    }

    private static double? Mhz(Dictionary<string, string> cpu)
    {
        double mhz;
        return double.TryParse(Field(cpu, "cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out mhz) ? mhz : (double?)null;
    }

    private static string Field(Dictionary<string, string> cpu, string name)
    {
        string value;
        return cpu.TryGetValue(name, out value) ? value : null;
    }
}
