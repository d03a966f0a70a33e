using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Rendaren.SensorHelper.Tests
{
    /// <summary>
    /// The helper run with the stand-ins for the PawnIO device and the AMD display drivers
    /// (stubs/win32), as the README runs it: from the folder that holds the stand-in libraries.
    /// </summary>
    public class StandInTests
    {
        private const string GpuInstance = @"PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1\4&1A2B3C&0&0008";
        /// <summary>
        /// Resolved once when the class is first used. The build subfolder serves both as the
        /// helper's working folder and as its library search path.
        /// </summary>
        private static readonly string StandIns = Path.Combine(FindRoot(HelperProcess.Folder), "stubs", "win32");
        private static readonly string Build = Path.Combine(StandIns, "build");

        private static string FindRoot(string folder)
        {
            // Walks up one parent per call until a folder holds Rendaren.sln. If none does,
            // GetDirectoryName eventually returns null and Path.Combine throws, so the static
            // initializer fails.
            return File.Exists(Path.Combine(folder, "Rendaren.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder));
        }

        private static Dictionary<string, string> Environment(string devices)
        {
            return new Dictionary<string, string>
            {
                { "MONO_CONFIG", Path.Combine(StandIns, "mono.config") }, { "LD_LIBRARY_PATH", Build }, { "WIN32_STUB_DEVICES", devices },
                { "WIN32_STUB_GPU_INSTANCE", GpuInstance }, { "WIN32_STUB_GPU_TEMPERATURE", "64.5" }
            };
        }

        [Fact]
        public void Probe_direct_with_the_device_reports_ready_or_no_temperature()
        {
            // The device folder holds a PawnIO entry, so the device counts as present, and the
            // first run also gets a prepared machine root.
            var devices = Scratch.Tree(Scratch.Create(), "PawnIO=");
            var environment = Environment(devices);
            environment["SENSOR_STUB_ROOT"] = Scratch.Machine();
            using (var helper = new HelperProcess("--probe-direct", environment, Build))
            {
                var result = helper.Next();
                Assert.Equal(new object[] { "ready", 3, 1, true }, new[] { result["status"], result["temperature_count"], result["cpu_temperature_count"], ((IDictionary<string, object>)result["access"])["pawnio_device_available"] });
                Assert.Equal(0, helper.Exit());
            }
            // This reuses the same dictionary with only the sensor root swapped for an empty
            // folder. The helper then finds no temperature and exits with 14 rather than 0.
            environment["SENSOR_STUB_ROOT"] = Scratch.Create();
            using (var helper = new HelperProcess("--probe-direct", environment, Build))
            {
                Assert.Equal("temperature_unavailable", helper.Next()["status"]);
                Assert.Equal(14, helper.Exit());
            }
        }

        [Fact]
        public void Amd_temperature_reads_the_stand_in_gpu_through_each_driver()
        {
            using (var helper = new HelperProcess("--amd-temperature", Environment(Scratch.Create()), Build))
            {
                // Backslashes are doubled so the instance path survives as a JSON string literal.
                var device = GpuInstance.Replace(@"\", @"\\");
                foreach (var provider in new[] { "", ",\"providers\":[\"amd_adlx\"]", ",\"providers\":[\"amd_wddm\"]" })
                {
                    helper.Send("{\"request_id\":\"r\",\"device_id\":\"" + device + "\"" + provider + "}");
                    var result = helper.NextOfType(null);
                    // Splitting on quotes picks out the provider name. For
                    // ,"providers":["amd_adlx"] the pieces are ",", "providers", ":[", "amd_adlx",
                    // "]", so index 3 is amd_adlx. With no providers list the default adl source
                    // is used, and it reports 65.0 instead of the configured 64.5.
                    var source = provider.Length == 0 ? "amd_adl" : provider.Split('"')[3];
                    var expected = source == "amd_adl" ? 65.0 : 64.5;
                    Assert.Equal(new object[] { "ok", source, expected }, new[] { result["status"], result["source"], Convert.ToDouble(result["temperature_c"]) });
                }
                helper.Send("{\"request_id\":\"r\",\"device_id\":\"PCI\\\\VEN_1002&DEV_744C\\\\4&99&0&0010\"}");
                var other = helper.NextOfType(null);
                Assert.Equal("unavailable", other["status"]);
                Assert.Equal(new object[] { 0, 0, 0 }, ((object[])other["attempts"]).Select(attempt => ((IDictionary<string, object>)attempt)["adapter_matches"]).ToArray());
            }
        }

        [Fact]
        public void A_pawnio_device_that_appears_rebuilds_the_monitor()
        {
            // A registry tree holding the pawnio service key makes the driver look installed,
            // while the empty device folder keeps the device itself absent.
            var registry = Scratch.Tree(Scratch.Create(), "LocalMachine/system/currentcontrolset/services/pawnio/values.xml=<values/>");
            var devices = Scratch.Create();
            var environment = Environment(devices);
            environment["MONO_REGISTRY_PATH"] = registry;
            using (var helper = new HelperProcess("", environment, Build))
            {
                var access = (IDictionary<string, object>)helper.Next()["access"];
                Assert.Equal(new object[] { true, false, 2 }, new[] { access["pawnio_installed"], access["pawnio_device_available"], access["pawnio_device_win32_error"] });
                // The device entry is created only after the first report, so the helper has to
                // notice the change while running. Subscribe starts the periodic sampling in which
                // that change shows up.
                File.WriteAllText(Path.Combine(devices, "PawnIO"), "");
                helper.Send("{\"id\":\"s\",\"command\":\"subscribe\",\"interval_ms\":1000}");
                var changed = helper.Diagnostic("pawnio_device_state_changed");
                Assert.NotNull(changed);
                Assert.Equal(true, ((IDictionary<string, object>)((IDictionary<string, object>)changed["detail"])["current"])["pawnio_device_available"]);
                Dictionary<string, object> sample;
                // Samples from the first monitor may still arrive after the change, so they are
                // skipped until one reports generation 2. A null from NextOfType ends the loop,
                // and the NotNull check then fails the test.
                do { sample = helper.NextOfType("sample"); } while (sample != null && Equals(((IDictionary<string, object>)sample["diagnostics"])["hardware_monitor_generation"], 1));
                Assert.NotNull(sample);
                Assert.Equal(2, ((IDictionary<string, object>)sample["diagnostics"])["hardware_monitor_generation"]);
            }
        }
    }
}
