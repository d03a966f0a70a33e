/*
 * Drives the built helper end to end through HelperProcess. Each test starts a fresh process and
 * first reads the ready record from standard output. It then sends one JSON request per line on
 * standard input and checks the records that come back. Diagnostics arrive on standard error and
 * are searched in their own queue. The sample test points SENSOR_STUB_ROOT at the made-up machine
 * folder that Scratch.Machine builds, so its expected values trace back to those files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Rendaren.SensorHelper.Tests
{
    public class HelperJobTests
    {
        /// <summary>
        /// JavaScriptSerializer turns each nested JSON object into a dictionary and each array into
        /// object[], so nested records are cast back with this.
        /// </summary>
        private static IDictionary<string, object> Dict(object value) { return (IDictionary<string, object>)value; }

        [Fact]
        public void Start_writes_diagnostics_then_ready()
        {
            using (var helper = new HelperProcess(""))
            {
                // The ready record is expected as the first standard output record; the
                // diagnostics checked below go to standard error, so their order relative to it
                // does not matter here.
                var ready = helper.Next();
                Assert.Equal("ready", ready["type"]);
                Assert.Equal(1, ready["protocol"]);
                Assert.Equal(new object[] { "sample", "subscribe", "unsubscribe", "shutdown", "ping" }, (object[])ready["capabilities"]);
                Assert.Equal("LibreHardwareMonitor", ready["backend"]);
                Assert.Equal("0.9.6.0", ready["backend_version"]);
                Assert.Equal(1, Dict(ready["access"])["hardware_monitor_generation"]);
                Assert.NotNull(helper.Diagnostic("pawnio_startup_probe_complete"));
                Assert.NotNull(helper.Diagnostic("sensor_runtime_evidence"));
            }
        }

        [Fact]
        public void Ping_answers_pong_with_the_id()
        {
            using (var helper = new HelperProcess(""))
            {
                helper.Next();
                // The command is sent in upper case, and the string id must come back unchanged in
                // the pong.
                helper.Send("{\"id\":\"p-1\",\"command\":\"PING\"}");
                var pong = helper.Next();
                Assert.Equal("pong", pong["type"]);
                Assert.Equal("p-1", pong["id"]);
            }
        }

        [Fact]
        public void Sample_reports_the_machine_sensors_and_gpu_adapters()
        {
            // With SENSOR_STUB_ROOT set, every sensor file is read from the tree Scratch.Machine
            // writes, so each expected value below can be traced from it.
            using (var helper = new HelperProcess("", new Dictionary<string, string> { { "SENSOR_STUB_ROOT", Scratch.Machine() } }))
            {
                helper.Next();
                helper.Send("{\"id\":7,\"command\":\"sample\"}");
                var sample = helper.Next();
                Assert.Equal("sample", sample["type"]);
                Assert.Equal(7, sample["id"]);
                var sensors = ((object[])sample["sensors"]).Select(Dict).ToList();
                // 45.0 is temp1_input 45000 divided by 1000, and Test CPU is the model name line
                // of the cpuinfo file.
                var package = sensors.Single(sensor => Equals(sensor["name"], "Package id 0"));
                Assert.Equal(new object[] { "Temperature", 45.0, "Cpu", "Test CPU" }, new[] { package["sensor_type"], Convert.ToDouble(package["value"]), package["hardware_type"], package["hardware_name"] });
                // 3000 comes from the single cpu MHz line of the cpuinfo file.
                Assert.Contains(sensors, sensor => Equals(sensor["sensor_type"], "Clock") && Convert.ToDouble(sensor["value"]) == 3000);
                // The nct6775 chip is in neither the CPU nor the GPU name list, so its fan is
                // reported under a SuperIO node.
                Assert.Contains(sensors, sensor => Equals(sensor["sensor_type"], "Fan") && Equals(sensor["hardware_type"], "SuperIO"));
                // The GPU chip has only power1_average, which is used in place of power1_input:
                // 35000000 microwatts divided by 1000000 gives 35.
                Assert.Contains(sensors, sensor => Equals(sensor["sensor_type"], "Power") && Convert.ToDouble(sensor["value"]) == 35);
                var adapter = Dict(((object[])sample["gpu_adapters"]).Single());
                // Built from the chip's uevent and revision files: PCI_ID 1002:73BF, PCI_SUBSYS_ID
                // 1002:0E3A written as 0E3A then 1002, revision 0xc1, and slot 0000:03:00.0
                // written as 0000&03&00&0.
                Assert.Equal(@"PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1\0000&03&00&0", adapter["device_id"]);
                Assert.Equal("GpuAmd", adapter["hardware_type"]);
                var diagnostics = Dict(sample["diagnostics"]);
                // The Package id 0 label on the coretemp chip is what yields the cpu_package
                // source.
                Assert.Equal("cpu_package", diagnostics["cpu_temperature_source"]);
                Assert.Equal("gpu_hardware_temperature", diagnostics["gpu_temperature_source"]);
                Assert.Equal(4, diagnostics["hardware_count"]);
                Assert.True(sample.ContainsKey("driver_hint"));
            }
        }

        [Fact]
        public void Subscribe_streams_samples_until_unsubscribe()
        {
            using (var helper = new HelperProcess(""))
            {
                helper.Next();
                helper.Send("{\"id\":\"s\",\"command\":\"subscribe\",\"interval_ms\":1000}");
                var subscribed = helper.Next();
                // The reply echoes the interval, and the first sample follows it straight away;
                // the second must come within five seconds, which leaves room beyond one 1000 ms
                // interval.
                Assert.Equal(new object[] { "subscribed", "s", 1000 }, new[] { subscribed["type"], subscribed["id"], subscribed["interval_ms"] });
                var first = helper.Next();
                var second = helper.Next(5000);
                Assert.Equal(new object[] { "sample", "s", "sample", "s" }, new[] { first["type"], first["id"], second["type"], second["id"] });
                // sample_sequence must grow from one streamed sample to the next.
                Assert.True(Convert.ToInt64(second["sample_sequence"]) > Convert.ToInt64(first["sample_sequence"]));
                helper.Send("{\"id\":\"u\",\"command\":\"unsubscribe\"}");
                // NextOfType skips any sample that was already queued ahead of the
                // acknowledgement.
                Assert.NotNull(helper.NextOfType("unsubscribed", 5000));
                // 2500 ms is more than two 1000 ms intervals, so any sample arriving here would
                // mean the stream kept running after unsubscribe.
                Assert.Null(helper.NextOfType("sample", 2500));
            }
        }

        /// <summary>
        /// Both ways of ending a session must give exit code 0: the shutdown command, which is
        /// acknowledged with its id, and plain end of input.
        /// </summary>
        [Fact]
        public void Shutdown_and_end_of_input_exit_with_zero()
        {
            using (var helper = new HelperProcess(""))
            {
                helper.Next();
                helper.Send("{\"id\":9,\"command\":\"shutdown\"}");
                var acknowledgement = helper.Next();
                Assert.Equal(new object[] { "shutdown", 9 }, new[] { acknowledgement["type"], acknowledgement["id"] });
                Assert.Equal(0, helper.Exit());
            }
            using (var helper = new HelperProcess(""))
            {
                helper.Next();
                // Closing standard input gives the helper end of input without any shutdown
                // command.
                helper.CloseInput();
                Assert.Equal(0, helper.Exit());
            }
        }
    }
}
