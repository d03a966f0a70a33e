/*
 * Tests the helper's rule code in process, without starting the helper. It covers how
 * HardwareSampleDiagnostics picks temperature reasons, sources and value summaries, and how
 * AmdTemperatureWorker normalizes device ids, checks temperatures and falls back between readers.
 * It also covers how AccessInfo decides PawnIo retries and service activation, and how
 * SensorRuntimeEvidence.HashBounded limits the bytes it hashes. Each test builds its input by
 * hand, so every expected value can be traced from the arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Rendaren.SensorHelper.Tests
{
    public class SensorRuleTests
    {
        private static IDictionary<string, object> Summary(HardwareSampleDiagnostics diagnostics, IList<SensorReading> readings)
        {
            return diagnostics.ToProtocolObject(readings);
        }

        /// <summary>
        /// The identifier is the name after a slash and the hardware name is always chip, so only
        /// label, value and hardware type vary between readings.
        /// </summary>
        private static SensorReading Temperature(string name, float value, string hardwareType)
        {
            return new SensorReading(name, "Temperature", value, "/" + name, "chip", hardwareType);
        }

        [Fact]
        public void Temperature_reasons_go_from_broadest_to_narrowest()
        {
            // Each step adds one fact. The reason narrows from no hardware, to failed updates, to
            // no sensors, to missing or bad values, until a real reading clears it.
            var none = new HardwareSampleDiagnostics();
            Assert.Equal("no_hardware_nodes", Summary(none, new SensorReading[0])["cpu_temperature_reason"]);

            var failed = new HardwareSampleDiagnostics();
            failed.RecordHardware("Cpu", "cpu");
            // A failure recorded with a null exception still yields a signature, made of the
            // InvalidOperationException type name and a fixed message.
            failed.RecordFailure("Cpu", "cpu", null);
            Assert.Equal("all_hardware_updates_failed", Summary(failed, new SensorReading[0])["cpu_temperature_reason"]);
            Assert.Equal("System.InvalidOperationException:A hardware update failed without an exception.", failed.ErrorSignature);

            var diagnostics = new HardwareSampleDiagnostics();
            diagnostics.RecordHardware("Cpu", "cpu");
            diagnostics.RecordSuccess("Cpu", "cpu");
            // One successful update with no temperature candidates is enough for the GPU reason to
            // say no sensors are exposed.
            Assert.Equal("no_temperature_sensors_exposed", Summary(diagnostics, new SensorReading[0])["gpu_temperature_reason"]);
            diagnostics.RecordTemperatureCandidate("Core", "Cpu", null);
            var summary = Summary(diagnostics, new SensorReading[0]);
            Assert.Equal("cpu_temperature_values_unavailable", summary["cpu_temperature_reason"]);
            // The CPU candidate does not count for the GPU, which gets a reason saying so.
            Assert.Equal("temperature_candidates_not_owned_by_gpu", summary["gpu_temperature_reason"]);
            diagnostics.RecordTemperatureCandidate("Core", "Cpu", 200f);
            // A value of 200 counts as invalid rather than missing.
            Assert.Equal("cpu_temperature_values_invalid", Summary(diagnostics, new SensorReading[0])["cpu_temperature_reason"]);
            // A reading in the list clears the reason and sets cpu_temperature_present even at
            // 200, so real readings take precedence over the candidate checks.
            summary = Summary(diagnostics, new[] { Temperature("Core", 200f, "Cpu") });
            Assert.Null(summary["cpu_temperature_reason"]);
            Assert.Equal(true, summary["cpu_temperature_present"]);
        }

        [Theory]
        [InlineData("CPU Package", "cpu_package")]
        [InlineData("Tctl/Tdie", "cpu_tctl_tdie")]
        [InlineData("Core Average", "cpu_core")]
        [InlineData("CPU Average", "cpu_average")]
        [InlineData("CCD1", "cpu_temperature_sensor")]
        public void Cpu_source_comes_from_the_first_cpu_temperature_label(string label, string source)
        {
            // The second reading is always CPU Package, so a passing case shows that the first
            // label decides the source, not a ranking. CCD1 matches no named form and falls back
            // to the generic source.
            var readings = new[] { Temperature(label, 50f, "Cpu"), Temperature("CPU Package", 50f, "Cpu") };
            Assert.Equal(source, Summary(new HardwareSampleDiagnostics(), readings)["cpu_temperature_source"]);
        }

        [Fact]
        public void Temperature_values_have_states_and_a_bounded_ranked_summary()
        {
            var diagnostics = new HardwareSampleDiagnostics();
            diagnostics.RecordTemperatureCandidate("Core Max", "Cpu", float.NaN);
            diagnostics.RecordTemperatureCandidate("Package distance to TjMax", "Cpu", 20f);
            diagnostics.RecordTemperatureCandidate("Package", "Cpu", 200f);
            // Eleven CPU candidates count toward the total: the NaN, the 200 and these eight
            // nulls. The distance to TjMax label is left out entirely.
            for (var index = 0; index < 8; index++) { diagnostics.RecordTemperatureCandidate("Core #" + index, "Cpu", null); }
            for (var index = 0; index < 5; index++) { diagnostics.RecordTemperatureCandidate("Temp " + index, "SuperIO", 30f); }
            diagnostics.RecordTemperatureCandidate("edge", "GpuAmd", -31f);
            var values = (IDictionary<string, object>)Summary(diagnostics, new SensorReading[0])["temperature_values"];
            var cpu = ((object[])values["cpu"]).Cast<IDictionary<string, object>>().ToList();
            // The CPU list is capped at eight, so 11 counted minus 8 listed leaves 3 omitted.
            Assert.Equal(new object[] { 8, 11, 3 }, new[] { cpu.Count, values["cpu_total"], values["cpu_omitted"] });
            // Ranking puts out_of_range ahead of non_finite ahead of unavailable, so Package and
            // Core Max come before the nulls.
            Assert.Equal(new object[] { "Package", 200f, "out_of_range" }, new[] { cpu[0]["label"], cpu[0]["value_c"], cpu[0]["value_state"] });
            Assert.Equal(new object[] { "Core Max", null, "non_finite" }, new[] { cpu[1]["label"], cpu[1]["value_c"], cpu[1]["value_state"] });
            Assert.Equal("unavailable", cpu[2]["value_state"]);
            Assert.DoesNotContain(cpu, value => Equals(value["label"], "Package distance to TjMax"));
            // Super I/O is capped at four: five valid candidates give four listed and one omitted.
            Assert.Equal(new object[] { 4, 5, 1 }, new[] { ((object[])values["superio"]).Length, values["superio_total"], values["superio_omitted"] });
            Assert.Equal("valid", ((IDictionary<string, object>)((object[])values["superio"])[0])["value_state"]);
            // -31 on the GPU counts as out of range.
            Assert.Equal("out_of_range", ((IDictionary<string, object>)((object[])values["gpu"])[0])["value_state"]);
        }

        /// <summary>
        /// The first form is an interface path: the prefix is dropped, # becomes _, the braced
        /// suffix is removed and letters are upper-cased. The second form is trimmed and
        /// upper-cased, with backslashes turned into _. Another vendor id, a missing instance part
        /// and null each give an empty string.
        /// </summary>
        [Theory]
        [InlineData(@"\\?\PCI#VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1#4&1a2b3c&0&0008#{1ca05180-a699-450a-9a0c-de4fbe3ddd89}", "PCI_VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1_4&1A2B3C&0&0008")]
        [InlineData(@" pci\ven_1002&dev_73bf\4&1a2b3c&0&0008 ", "PCI_VEN_1002&DEV_73BF_4&1A2B3C&0&0008")]
        [InlineData(@"PCI\VEN_10DE&DEV_2204\4&1&0&0008", "")]
        [InlineData(@"PCI\VEN_1002&DEV_73BF", "")]
        [InlineData(null, "")]
        public void PhysicalId_normalizes_amd_pci_identities_only(string value, string expected)
        {
            Assert.Equal(expected, AmdTemperatureWorker.PhysicalId(value));
        }

        [Fact]
        public void PhysicalId_refuses_overlong_identities_and_Valid_refuses_sentinels()
        {
            // An instance part 520 characters long is refused with an empty string.
            Assert.Equal("", AmdTemperatureWorker.PhysicalId(@"PCI\VEN_1002&DEV_73BF\4&" + new string('1', 520)));
            // Valid accepts values above zero up to and including 150; zero, negatives, anything
            // over 150, NaN and infinity are refused.
            Assert.True(AmdTemperatureWorker.Valid(0.1) && AmdTemperatureWorker.Valid(150));
            Assert.False(AmdTemperatureWorker.Valid(0) || AmdTemperatureWorker.Valid(-5) || AmdTemperatureWorker.Valid(150.01) || AmdTemperatureWorker.Valid(double.NaN) || AmdTemperatureWorker.Valid(double.PositiveInfinity));
        }

        /// <summary>
        /// A scripted reader: it counts its calls, writes the device it was given into the
        /// attempt's diagnostic, and returns or throws whatever its function does.
        /// </summary>
        private sealed class TestReader : IAmdTemperatureReader
        {
            private readonly Func<double?> read;
            public TestReader(string source, Func<double?> read) { Source = source; this.read = read; }
            public string Source { get; private set; }
            public int Reads;
            public double? Read(string device, Dictionary<string, object> diagnostic) { Reads++; diagnostic["seen"] = device; return read(); }
        }

        [Fact]
        public void Probe_falls_back_in_order_and_stops_at_the_first_valid_value()
        {
            // Zero fails Valid, the throwing reader becomes a failed attempt, 61.5 is accepted,
            // and the fourth reader must never be reached.
            var readers = new[]
            {
                new TestReader("zero", () => 0),
                new TestReader("broken", () => { throw new DllNotFoundException(); }),
                new TestReader("good", () => 61.5),
                new TestReader("late", () => 70),
            };
            var order = new List<string>();
            // order.Add is passed each reader's source as that reader is tried.
            var result = AmdTemperatureWorker.Probe(@"PCI\VEN_1002&DEV_73BF\4&1&0&0008", "r", readers, order.Add);
            Assert.Equal(new object[] { "ok", "good", 61.5, "r" }, new[] { result["status"], result["source"], result["temperature_c"], result["request_id"] });
            Assert.Equal(new[] { "zero", "broken", "good" }, order);
            var attempts = ((List<object>)result["attempts"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new object[] { false, false, true }, attempts.Select(attempt => attempt["valid"]).ToArray());
            // The exception is recorded by its short type name.
            Assert.Equal("DllNotFoundException", attempts[1]["error_type"]);
            Assert.Equal(0, readers[3].Reads);

            // With only the zero and throwing readers nothing valid is found; this second probe
            // also raises readers[0].Reads to 2.
            Assert.Equal("unavailable", AmdTemperatureWorker.Probe(@"PCI\VEN_1002&DEV_73BF\4&1&0&0008", "r", readers.Take(2).ToArray())["status"]);
            var invalid = AmdTemperatureWorker.Probe(@"PCI\VEN_10DE&DEV_2204\4&1&0&0008", "r", readers);
            Assert.Equal("invalid_target", invalid["status"]);
            // The count stays at 2 after the other vendor's id, so the target is checked before
            // any reader runs.
            Assert.Equal(2, readers[0].Reads);
        }

        [Fact]
        public void PawnIo_retry_and_same_state_rules()
        {
            // The arguments are positional. As asserted, a retry happens only when the second is
            // true and the third is false or null, whatever the first; a null AccessInfo never
            // retries.
            var absent = new AccessInfo(true, true, false, 2);
            Assert.True(AccessInfo.ShouldRetryPawnIoDevice(absent));
            Assert.True(AccessInfo.ShouldRetryPawnIoDevice(new AccessInfo(false, true, null, null)));
            Assert.False(AccessInfo.ShouldRetryPawnIoDevice(new AccessInfo(true, true, true, null)));
            Assert.False(AccessInfo.ShouldRetryPawnIoDevice(new AccessInfo(true, null, false, 2)));
            Assert.False(AccessInfo.ShouldRetryPawnIoDevice(null));

            // Same state ignores a difference in the first argument but not in the third or fourth
            // (false against true, 2 against 5). Two nulls match, while null against a value does
            // not.
            Assert.True(AccessInfo.HasSamePawnIoState(absent, new AccessInfo(false, true, false, 2)));
            Assert.False(AccessInfo.HasSamePawnIoState(absent, new AccessInfo(true, true, false, 5)));
            Assert.False(AccessInfo.HasSamePawnIoState(absent, new AccessInfo(true, true, true, null)));
            Assert.False(AccessInfo.HasSamePawnIoState(absent, null));
            Assert.True(AccessInfo.HasSamePawnIoState(null, null));
        }

        [Fact]
        public void PawnIo_service_activation_is_attempted_only_when_it_can_help()
        {
            // As asserted, second false gives not_installed, third true gives not_required, and
            // first false gives not_elevated with no attempt made.
            Assert.Equal("not_installed", AccessInfo.TryActivatePawnIoService(new AccessInfo(true, false, false, 2), 10).Status);
            Assert.Equal("not_required", AccessInfo.TryActivatePawnIoService(new AccessInfo(true, true, true, null), 10).Status);
            var unelevated = AccessInfo.TryActivatePawnIoService(new AccessInfo(false, true, false, 2), 10);
            Assert.Equal(new object[] { false, "not_elevated" }, new object[] { unelevated.Attempted, unelevated.Status });
        }

        [Fact]
        public void HashBounded_hashes_up_to_the_limit_and_refuses_more()
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes("abc");
            // Three bytes with a limit of three are hashed to the expected hex digest; a limit of
            // two, one byte short, returns null.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", SensorRuntimeEvidence.HashBounded(new MemoryStream(bytes), 3));
            Assert.Null(SensorRuntimeEvidence.HashBounded(new MemoryStream(bytes), 2));
            // Forty thousand zero bytes give the same digest whether the limit is exact or larger,
            // so the limit does not change what is hashed.
            Assert.Equal(SensorRuntimeEvidence.HashBounded(new MemoryStream(new byte[40000]), 40000), SensorRuntimeEvidence.HashBounded(new MemoryStream(new byte[40000]), 50000));
        }
    }
}
