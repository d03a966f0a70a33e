/*
 * Runs the helper under mono as a child process and turns its output into queues of parsed
 * records. Two background line handlers parse standard output and standard error into separate
 * blocking queues. Next, NextOfType and Diagnostic drain those queues with timeouts, while Send
 * and CloseInput write to standard input. Scratch makes fresh temporary folders: one per process
 * for the registry path, and through Tree and Machine a /proc and /sys tree for SENSOR_STUB_ROOT.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Rendaren.SensorHelper.Tests
{
    /// <summary>
    /// The built helper started as the app starts it, under Mono, with standard input, output and
    /// error piped; every output line is parsed as JSON.
    /// </summary>
    internal sealed class HelperProcess : IDisposable
    {
        // CodeBase, not Location: the test runner may load a shadow copy of the test assembly alone.
        public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(HelperProcess).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Lifts the serializer's default length cap, so a long sample line parses instead of
        /// throwing.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Process process;
        /// <summary>
        /// Records from standard output, filled by the line handler and drained by Next and
        /// NextOfType.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> output = new BlockingCollection<Dictionary<string, object>>();
        /// <summary>
        /// Records from standard error, searched by Diagnostic and listed in Next's failure
        /// message.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> errors = new BlockingCollection<Dictionary<string, object>>();

        public HelperProcess(string arguments, IDictionary<string, string> environment = null, string workingDirectory = null)
        {
            // The executable path is quoted so that a folder name with spaces stays a single
            // argument to mono.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "Rendaren.SensorHelper.exe") + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Folder
            };
            // Each run gets its own empty registry folder, so registry state written by one helper
            // run cannot reach another.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Scratch.Create();
            // Caller entries are applied last and can replace any value set above.
            if (environment != null) { foreach (var pair in environment) { start.EnvironmentVariables[pair.Key] = pair.Value; } }
            process = Process.Start(start);
            // The handlers are attached before reading begins, so no early line, such as the ready
            // record, is missed.
            process.OutputDataReceived += (sender, line) => Collect(output, line.Data);
            process.ErrorDataReceived += (sender, line) => Collect(errors, line.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        private static void Collect(BlockingCollection<Dictionary<string, object>> lines, string line)
        {
            // A null line marks the end of the stream. Completing the queue lets a waiting take
            // return false as soon as the queue is empty, instead of running out its timeout.
            if (line == null) { lines.CompleteAdding(); return; }
            Dictionary<string, object> record;
            // A line that is not JSON makes the serializer throw ArgumentException. It is then
            // kept as a record whose type and name are both text, so it still shows up in searches
            // and failure output.
            try { record = (Dictionary<string, object>)Json.DeserializeObject(line); }
            catch (ArgumentException) { record = new Dictionary<string, object> { { "type", "text" }, { "name", "text" }, { "text", line } }; }
            // Progress records are dropped here, so no reader of either queue ever sees them.
            if (!Equals(Field(record, "type"), "progress")) { lines.Add(record); }
        }

        private static object Field(Dictionary<string, object> record, string name)
        {
            object value;
            // A missing field reads as null, which Equals can compare against without throwing.
            return record.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Flushing hands the line to the helper now rather than when the buffer fills.
        /// </summary>
        public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

        public void CloseInput() { process.StandardInput.Close(); }

        /// <summary>The next output record other than progress; fails when none comes in time.</summary>
        public Dictionary<string, object> Next(int timeoutMilliseconds = 20000)
        {
            Dictionary<string, object> record;
            // On timeout the failure message lists the standard error records still queued;
            // enumerating the queue does not remove them.
            Assert.True(output.TryTake(out record, timeoutMilliseconds), "The helper wrote no further record. " + string.Join("\n", errors.Select(e => Json.Serialize(e))));
            return record;
        }

        /// <summary>The next record of the given type, or null when none comes in time.</summary>
        public Dictionary<string, object> NextOfType(string type, int timeoutMilliseconds = 20000)
        {
            // Records of other types that are taken while searching are discarded, not put back.
            return Find(output, "type", type, timeoutMilliseconds);
        }

        /// <summary>The next diagnostic on standard error with the given name, or null.</summary>
        public Dictionary<string, object> Diagnostic(string name, int timeoutMilliseconds = 20000)
        {
            return Find(errors, "name", name, timeoutMilliseconds);
        }

        private static Dictionary<string, object> Find(BlockingCollection<Dictionary<string, object>> lines, string field, string value, int timeoutMilliseconds)
        {
            var watch = Stopwatch.StartNew();
            Dictionary<string, object> record;
            // All waits share one deadline: with a 5000 ms timeout and 4800 ms already spent, the
            // next take waits 200 ms. Math.Max keeps the wait from going negative, since -1 would
            // mean waiting forever.
            while (lines.TryTake(out record, Math.Max(0, timeoutMilliseconds - (int)watch.ElapsedMilliseconds)))
            {
                if (Equals(Field(record, field), value)) { return record; }
            }
            // Also reached at once when the stream has ended and the queue is empty.
            return null;
        }

        public int Exit(int timeoutMilliseconds = 20000)
        {
            // The timed wait bounds the test. The untimed wait after it also waits until the
            // redirected streams are fully read, so the queues are complete before the exit code
            // is returned.
            Assert.True(process.WaitForExit(timeoutMilliseconds), "The helper did not exit.");
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            // A helper still running, for example after a failed assertion, is killed so it does
            // not outlive the test.
            if (!process.HasExited) { process.Kill(); }
            process.Dispose();
        }
    }

    internal static class Scratch
    {
        public static string Create()
        {
            // A GUID in N format gives each folder a unique name made of hex digits only.
            var path = Path.Combine(Path.GetTempPath(), "rendaren-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Writes each "relative/path=content" entry below the folder.</summary>
        public static string Tree(string root, params string[] files)
        {
            foreach (var file in files)
            {
                // Only the first '=' separates path from content, so content such as the uevent
                // lines may contain more of them.
                var split = file.IndexOf('=');
                var path = Path.Combine(root, file.Substring(0, split));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A literal backslash-n in an entry becomes a newline, so a file of several lines
                // fits in one string.
                File.WriteAllText(path, file.Substring(split + 1).Replace("\\n", "\n"));
            }
            return root;
        }

        /// <summary>A machine with a CPU package temperature, a Super I/O chip and an AMD GPU.</summary>
        public static string Machine()
        {
            // The proc/stat line reads the same each time, so its total never grows and no load
            // value is computed. coretemp joins the CPU node. nct6775 matches neither chip list
            // and forms the Super I/O node. amdgpu has only power1_average plus the uevent and
            // revision files for its adapter id.
            return Tree(Create(),
                "proc/stat=cpu  100 0 100 800 0 0 0 0 0 0\\n",
                "proc/cpuinfo=model name\t: Test CPU\\ncpu MHz\t\t: 3000.000\\n",
                "sys/class/hwmon/hwmon0/name=coretemp",
                "sys/class/hwmon/hwmon0/temp1_input=45000",
                "sys/class/hwmon/hwmon0/temp1_label=Package id 0",
                "sys/class/hwmon/hwmon1/name=nct6775",
                "sys/class/hwmon/hwmon1/fan1_input=1200",
                "sys/class/hwmon/hwmon1/temp2_input=31000",
                "sys/class/hwmon/hwmon2/name=amdgpu",
                "sys/class/hwmon/hwmon2/temp1_input=52000",
                "sys/class/hwmon/hwmon2/temp1_label=edge",
                "sys/class/hwmon/hwmon2/power1_average=35000000",
                "sys/class/hwmon/hwmon2/device/uevent=PCI_ID=1002:73BF\\nPCI_SUBSYS_ID=1002:0E3A\\nPCI_SLOT_NAME=0000:03:00.0\\n",
                "sys/class/hwmon/hwmon2/device/revision=0xc1");
        }
    }
}
