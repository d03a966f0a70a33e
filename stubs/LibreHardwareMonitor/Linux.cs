// Stand-in for the LibreHardwareMonitor library: reads Linux's /proc and /sys/class/hwmon below
// the folder that SENSOR_STUB_ROOT names (default /), so a run can be given made input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    internal static class SystemFiles
    {
        internal static string PathOf(string relative)
        {
            string root = Environment.GetEnvironmentVariable("SENSOR_STUB_ROOT");
            return Path.Combine(string.IsNullOrEmpty(root) ? "/" : root, relative);
        }

        /// <summary>
        /// The trimmed text of a file below the root (or at an absolute path), or null when it
        /// cannot be read.
        /// </summary>
        internal static string ReadText(string relative)
        {
            try
            {
                return File.ReadAllText(PathOf(relative)).Trim();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return null;
            }
        }

        internal static float ReadScaled(string path, double divisor)
        {
            return (float)(long.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture) / divisor);
        }
    }

    /// <summary>
    /// One /sys/class/hwmon chip and the temperature, fan, voltage and power inputs it has.
    /// </summary>
    internal sealed class HwmonChip
    {
        internal enum ChipKind { Cpu, Gpu, Other }

        private static readonly string[] CpuChips = { "coretemp", "k10temp", "k8temp", "zenpower", "cpu_thermal" };
        private static readonly string[] GpuChips = { "amdgpu", "radeon", "nouveau", "i915", "xe" };
        private static readonly Regex Input = new Regex(@"^(temp|fan|in|power)([0-9]+)_(input|average)$", RegexOptions.CultureInvariant);

        private HwmonChip(string directory)
        {
            Directory = directory;
            Folder = Path.GetFileName(directory);
            Name = SystemFiles.ReadText(Path.Combine(directory, "name")) ?? "";
            Kind = Array.IndexOf(CpuChips, Name) >= 0 ? ChipKind.Cpu : Array.IndexOf(GpuChips, Name) >= 0 ? ChipKind.Gpu : ChipKind.Other;
            // The node the chip's sensors belong to: the CPU, its own GPU, or its own Super I/O.
            Owner = Kind == ChipKind.Cpu ? new Identifier("cpu", "0") : new Identifier(Kind == ChipKind.Gpu ? "gpu" : "lpc", Folder);
            Sensors = new List<FileSensor>();
        }

        internal string Directory { get; private set; }
        internal string Folder { get; private set; }
        internal string Name { get; private set; }
        internal ChipKind Kind { get; private set; }
        internal Identifier Owner { get; private set; }
        internal List<FileSensor> Sensors { get; private set; }

        internal static List<HwmonChip> FindAll()
        {
            var chips = new List<HwmonChip>();
            string root = SystemFiles.PathOf("sys/class/hwmon");
            if (!System.IO.Directory.Exists(root))
            {
                return chips;
            }
            string[] directories = System.IO.Directory.GetDirectories(root);
            Array.Sort(directories, StringComparer.Ordinal);
            foreach (string directory in directories)
            {
                var chip = new HwmonChip(directory);
                chip.FindSensors();
                chips.Add(chip);
            }
            return chips;
        }

        private void FindSensors()
        {
            var inputs = new SortedDictionary<string, Match>(StringComparer.Ordinal);
            foreach (string file in System.IO.Directory.GetFiles(Directory))
            {
                Match match = Input.Match(Path.GetFileName(file));
                string key = match.Groups[1].Value + "." + match.Groups[2].Value.PadLeft(4, '0');
                // power*_average is taken where a chip has no power*_input.
                if (match.Success && (!inputs.ContainsKey(key) || match.Groups[3].Value == "input"))
                {
                    inputs[key] = match;
                }
            }
            foreach (Match input in inputs.Values)
            {
                string kind = input.Groups[1].Value;
                string number = input.Groups[2].Value;
                SensorType type = kind == "temp" ? SensorType.Temperature : kind == "fan" ? SensorType.Fan : kind == "in" ? SensorType.Voltage : SensorType.Power;
                // Temperatures are in millidegrees, voltages in millivolts, power in microwatts.
                double divisor = kind == "temp" || kind == "in" ? 1000.0 : kind == "power" ? 1000000.0 : 1.0;
                string label = SystemFiles.ReadText(Path.Combine(Directory, kind + number + "_label")) ?? "";
                string name = label.Length > 0 ? label : type + " #" + number;
                string path = Path.Combine(Directory, input.Value);
                var identifier = new Identifier(Owner.ToString().Substring(1), Folder, type.ToString().ToLowerInvariant(), number);
                Sensors.Add(new FileSensor(name, type, identifier, () => SystemFiles.ReadScaled(path, divisor)));
            }
        }
    }

    /// <summary>
    /// The CPU: its name and clock from /proc/cpuinfo, its total load between two updates from
    /// /proc/stat, and the temperatures of the CPU's hwmon chips.
    /// </summary>
    internal static class CpuNode
    {
        internal static IHardware Create(List<HwmonChip> chips)
        {
            var identifier = new Identifier("cpu", "0");
            var sensors = new List<FileSensor>();
            long[] previous = ReadTimes();
            float? load = null;
            Action beforeUpdate = delegate
            {
                long[] current = ReadTimes();
                if (previous != null && current != null && current[1] > previous[1])
                {
                    load = (float)(100.0 * (1.0 - (double)(current[0] - previous[0]) / (current[1] - previous[1])));
                }
                previous = current ?? previous;
            };
            sensors.Add(new FileSensor("CPU Total", SensorType.Load, new Identifier("cpu", "0", "load", "0"), () => load));
            sensors.Add(new FileSensor("Core (Average)", SensorType.Clock, new Identifier("cpu", "0", "clock", "0"), AverageClock));
            foreach (HwmonChip chip in chips)
            {
                sensors.AddRange(chip.Sensors);
            }
            List<string> models = CpuInfoValues("model name");
            string name = models.Count > 0 ? models[0] : "CPU";
            return new SensorNode(HardwareType.Cpu, name, identifier, sensors, null, beforeUpdate);
        }

        /// <summary>
        /// The idle and total jiffies of the "cpu" line of /proc/stat (idle counts iowait too), or
        /// null when it cannot be read.
        /// </summary>
        private static long[] ReadTimes()
        {
            string stat = SystemFiles.ReadText("proc/stat");
            if (stat == null || !stat.StartsWith("cpu ", StringComparison.Ordinal))
            {
                return null;
            }
            string[] fields = stat.Split('\n')[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            long total = 0;
            // user nice system idle iowait irq softirq steal; guest time is already in user.
            for (int index = 1; index < Math.Min(fields.Length, 9); index++)
            {
                total += long.Parse(fields[index], CultureInfo.InvariantCulture);
            }
            long idle = long.Parse(fields[4], CultureInfo.InvariantCulture) + (fields.Length > 5 ? long.Parse(fields[5], CultureInfo.InvariantCulture) : 0);
            return new[] { idle, total };
        }

        private static float? AverageClock()
        {
            var values = new List<double>();
            foreach (string value in CpuInfoValues("cpu MHz"))
            {
                values.Add(double.Parse(value, CultureInfo.InvariantCulture));
            }
            if (values.Count == 0)
            {
                // Where /proc/cpuinfo has no clock (as on arm64), cpufreq gives it in kHz.
                string cpus = SystemFiles.PathOf("sys/devices/system/cpu");
                foreach (string directory in System.IO.Directory.Exists(cpus) ? System.IO.Directory.GetDirectories(cpus, "cpu*") : new string[0])
                {
                    string frequency = Path.Combine(directory, "cpufreq", "scaling_cur_freq");
                    if (File.Exists(frequency))
                    {
                        values.Add(SystemFiles.ReadScaled(frequency, 1000.0));
                    }
                }
            }
            return values.Count == 0 ? (float?)null : (float)values.Average();
        }

        private static List<string> CpuInfoValues(string key)
        {
            var values = new List<string>();
            string text = SystemFiles.ReadText("proc/cpuinfo") ?? "";
            foreach (string line in text.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim() == key)
                {
                    values.Add(line.Substring(colon + 1).Trim());
                }
            }
            return values;
        }
    }
}
