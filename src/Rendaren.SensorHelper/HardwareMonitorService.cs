/*
 * Wraps a LibreHardwareMonitor Computer that has CPU, GPU, motherboard and controller monitoring
 * turned on, and turns each sample into a sorted list of sensor readings plus diagnostics for that
 * sample. SampleWithDiagnostics walks the hardware nodes through UpdateAndCollect, which updates
 * each node, copies its supported sensor values into SensorReading objects and fills a fresh
 * HardwareSampleDiagnostics with counts, failures and temperature candidates. One lock guards the
 * Computer, so sampling, Reinitialize and Dispose run one at a time. After Dispose, sampling and
 * Reinitialize throw. HardwareSampleDiagnostics.ToProtocolObject later turns the collected counts
 * into a dictionary that says where CPU and GPU temperatures came from, or why they are missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Gpu;

namespace Rendaren.SensorHelper
{
    /// <summary>
    /// Holds a single Computer instance at a time. The constructor opens it, so construction throws
    /// if the library cannot open.
    /// </summary>
    internal sealed class HardwareMonitorService : IDisposable
    {
        /// <summary>
        /// Serializes every access to _computer and _disposed. Holding it across Close and Open in
        /// Reinitialize keeps a sample from seeing a Computer between the two steps.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Null after Dispose, and after a Reinitialize whose OpenComputer threw.
        /// SampleWithDiagnostics reports the second case with InvalidOperationException, not
        /// ObjectDisposedException.
        /// </summary>
        private Computer _computer;
        private bool _disposed;

        public HardwareMonitorService()
        {
            _computer = OpenComputer();
        }

        public string BackendVersion
        {
            get
            {
                // Reports the assembly version of the loaded LibreHardwareMonitor library, not
                // this helper's own version, and falls back to "unknown" when the assembly name
                // carries no version.
                var version = typeof(Computer).Assembly.GetName().Version;
                return version == null ? "unknown" : version.ToString();
            }
        }

        public IList<SensorReading> Sample()
        {
            // Drops the diagnostics and the GPU adapter list. Callers that need failure counts or
            // temperature reasons must call SampleWithDiagnostics.
            return SampleWithDiagnostics().Readings;
        }

        public HardwareSampleResult SampleWithDiagnostics()
        {
            // The whole walk runs under the lock, so a concurrent Reinitialize or Dispose waits
            // until the sample finishes.
            lock (_gate)
            {
                ThrowIfDisposed();
                var computer = _computer;
                if (computer == null)
                {
                    throw new InvalidOperationException("LibreHardwareMonitor is not initialized.");
                }

                // These collections are new on each call, so the counts in diagnostics describe
                // this sample only and never a running total.
                var readings = new List<SensorReading>();
                var gpuAdapters = new List<object>();
                var diagnostics = new HardwareSampleDiagnostics();
                foreach (IHardware hardware in computer.Hardware)
                {
                    UpdateAndCollect(hardware, readings, diagnostics);
                    // Only top-level GenericGpu nodes are described here, because sub-hardware is
                    // visited inside UpdateAndCollect. The list stops growing after 32 adapters.
                    if (hardware is GenericGpu gpu && gpuAdapters.Count < 32)
                    {
                        var scope = SensorDiagnostics.Begin(
                            "hardware.identity",
                            "Gpu",
                            "GPU adapter",
                            gpuAdapters.Count.ToString(CultureInfo.InvariantCulture));
                        var adapter = new Dictionary<string, object>();
                        adapter["identifier"] = gpu.Identifier.ToString();
                        // DeviceId is read on its own, so a throwing getter still leaves an
                        // adapter entry, with an empty device_id and the exception type name in
                        // identity_error_type.
                        try
                        {
                            adapter["device_id"] = gpu.DeviceId;
                        }
                        catch (Exception exception)
                        {
                            scope.Fail(exception);
                            adapter["device_id"] = "";
                            adapter["identity_error_type"] = exception.GetType().Name;
                        }
                        adapter["name"] = gpu.Name;
                        adapter["hardware_type"] = gpu.HardwareType.ToString();
                        gpuAdapters.Add(adapter);
                        scope.Complete();
                    }
                }

                // Partial failure is tolerated: with 5 nodes and 1 successful update the sample
                // still returns. The call throws only when nodes exist and none updated, and it
                // carries the recorded failures as inner exceptions. With zero nodes it returns an
                // empty result.
                if (diagnostics.HardwareCount > 0 && diagnostics.SuccessfulUpdates == 0)
                {
                    throw new InvalidOperationException(
                        "LibreHardwareMonitor could not update any of the "
                        + diagnostics.HardwareCount.ToString(CultureInfo.InvariantCulture) + " discovered hardware nodes.",
                        diagnostics.CreateAggregateException());
                }

                // An ordinal sort by sensor identifier gives the same order from sample to sample,
                // whatever order the library enumerates hardware and sensors in.
                readings.Sort(delegate(SensorReading left, SensorReading right)
                {
                    return StringComparer.Ordinal.Compare(left.Identifier, right.Identifier);
                });
                return new HardwareSampleResult(readings, diagnostics, gpuAdapters);
            }
        }

        public void Reinitialize()
        {
            Computer previous;
            lock (_gate)
            {
                ThrowIfDisposed();
                // _computer is cleared before closing, so if OpenComputer throws the field stays
                // null. Later samples then fail with "not initialized", and another Reinitialize
                // can retry. Close errors are caught inside CloseComputer, so a failed close does
                // not stop the reopen.
                previous = _computer;
                _computer = null;
                CloseComputer(previous, "LibreHardwareMonitor reinitialize close failed");
                _computer = OpenComputer();
            }
        }

        public void Dispose()
        {
            Computer previous;
            lock (_gate)
            {
                // A second Dispose returns at once, so the Computer is closed only once.
                if (_disposed)
                {
                    return;
                }
                // The object is marked disposed before closing, so later calls get
                // ObjectDisposedException even if the close fails.
                _disposed = true;
                previous = _computer;
                _computer = null;
                CloseComputer(previous, "LibreHardwareMonitor shutdown failed");
            }
        }

        private static Computer OpenComputer()
        {
            var scope = SensorDiagnostics.Begin("monitor.open");
            var computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = true
            };
            try
            {
                // If Open throws, the partly opened Computer is closed, and the original exception
                // is rethrown with its stack intact. The constructor or Reinitialize then fails
                // with the library's own error.
                computer.Open();
                scope.Complete();
                return computer;
            }
            catch (Exception exception)
            {
                scope.Fail(exception);
                CloseComputer(computer, "LibreHardwareMonitor failed-start cleanup failed");
                throw;
            }
        }

        private static void CloseComputer(Computer computer, string context)
        {
            // Null arrives here after an earlier failed reopen or a Dispose, and there is nothing
            // to close.
            if (computer == null)
            {
                return;
            }
            var scope = SensorDiagnostics.Begin("monitor.close");
            try
            {
                computer.Close();
                scope.Complete();
            }
            catch (Exception exception)
            {
                scope.Fail(exception);
                // Exceptions from Close are passed to ProtocolWriter.WriteDiagnostic together with
                // the caller's context text, instead of being thrown.
                ProtocolWriter.WriteDiagnostic(context, exception);
            }
        }

        /// <summary>
        /// Recursively updates one node and then its sub-hardware, depth-first with the parent
        /// before its children, appending readings and recording each node in diagnostics.
        /// </summary>
        private static void UpdateAndCollect(IHardware hardware, IList<SensorReading> readings, HardwareSampleDiagnostics diagnostics)
        {
            string hardwareType = hardware.HardwareType.ToString();
            string hardwareName = hardware.Name;
            diagnostics.RecordHardware(hardwareType, hardwareName);
            // RecordHardware has already incremented HardwareCount, so the ordinal is 1-based in
            // visit order. A CPU visited first gets "1", and its first child gets "2".
            string ordinal = diagnostics.HardwareCount.ToString(CultureInfo.InvariantCulture);
            bool updated = false;
            var updateScope = SensorDiagnostics.Begin("hardware.update", hardwareType, hardwareName, ordinal);
            // An update failure is recorded and not rethrown, so sibling and child nodes are still
            // sampled.
            try
            {
                hardware.Update();
                updateScope.Complete();
                updated = true;
                diagnostics.RecordSuccess(hardware.HardwareType.ToString(), hardware.Name);
            }
            catch (Exception exception)
            {
                updateScope.Fail(exception);
                diagnostics.RecordFailure(hardware.HardwareType.ToString(), hardware.Name, exception);
            }

            // Sensors are read only after a successful update. A failed node adds no readings, but
            // its children are still visited below.
            if (updated)
            {
                var collectScope = SensorDiagnostics.Begin("hardware.collect", hardwareType, hardwareName, ordinal);
                try
                {
                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        if (IsSupportedSensorType(sensor.SensorType))
                        {
                            float? value = sensor.Value;
                            // Temperature sensors are recorded as candidates before the finite
                            // check, so null, NaN and infinite values still appear in the
                            // diagnostics.
                            if (sensor.SensorType == SensorType.Temperature)
                            {
                                diagnostics.RecordTemperatureCandidate(sensor.Name, hardware.HardwareType.ToString(), value);
                            }
                            // Only finite values become readings. The -30 to 150 range applies to
                            // candidates alone, so a finite 200 °C value still becomes a reading.
                            if (value.HasValue && !float.IsNaN(value.Value) && !float.IsInfinity(value.Value))
                            {
                                readings.Add(new SensorReading(
                                    sensor.Name,
                                    sensor.SensorType.ToString(),
                                    value.Value,
                                    sensor.Identifier.ToString(),
                                    hardware.Name,
                                    hardware.HardwareType.ToString()));
                            }
                        }
                    }
                    collectScope.Complete();
                }
                catch (Exception exception)
                {
                    // Unlike an update failure, an exception while reading sensors propagates out
                    // of the whole SampleWithDiagnostics call, and the lock statement releases the
                    // lock on the way out.
                    collectScope.Fail(exception);
                    throw;
                }
            }

            // Children are visited even when this node's update failed.
            foreach (IHardware child in hardware.SubHardware)
            {
                UpdateAndCollect(child, readings, diagnostics);
            }
        }

        /// <summary>
        /// Eight sensor types pass. Sensors of any other type produce neither readings nor
        /// diagnostics.
        /// </summary>
        private static bool IsSupportedSensorType(SensorType sensorType)
        {
            switch (sensorType)
            {
                case SensorType.Voltage:
                case SensorType.Power:
                case SensorType.Clock:
                case SensorType.Temperature:
                case SensorType.Load:
                case SensorType.Fan:
                case SensorType.Data:
                case SensorType.SmallData:
                    return true;
                default:
                    return false;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("HardwareMonitorService");
            }
        }
    }

    /// <summary>
    /// Bundle returned by SampleWithDiagnostics, with properties set only in the constructor.
    /// GpuAdapters holds string-keyed dictionaries with identifier, device_id, name and
    /// hardware_type, plus identity_error_type when DeviceId threw.
    /// </summary>
    internal sealed class HardwareSampleResult
    {
        public HardwareSampleResult(
            IList<SensorReading> readings,
            HardwareSampleDiagnostics diagnostics,
            IList<object> gpuAdapters)
        {
            Readings = readings;
            Diagnostics = diagnostics;
            GpuAdapters = gpuAdapters;
        }

        public IList<SensorReading> Readings { get; private set; }
        public HardwareSampleDiagnostics Diagnostics { get; private set; }
        public IList<object> GpuAdapters { get; private set; }
    }

    /// <summary>
    /// Collects counts and text for one sample. UpdateAndCollect fills it during the walk, and
    /// ToProtocolObject, ErrorSignature and CreateAggregateException read it afterward.
    /// </summary>
    internal sealed class HardwareSampleDiagnostics
    {
        /// <summary>
        /// One entry per failed update, in visit order. Its count is FailedUpdates.
        /// </summary>
        private readonly List<Exception> _updateFailures = new List<Exception>();
        /// <summary>
        /// Entries of the form Type:Name, with the parts cut to 80 and 120 characters, in visit
        /// order.
        /// </summary>
        private readonly List<string> _hardware = new List<string>();
        private readonly List<IDictionary<string, object>> _temperatureCandidates = new List<IDictionary<string, object>>();
        /// <summary>
        /// Per-kind tallies over temperature candidates: sensors seen, values present, and values
        /// that are finite and within -30 to 150 °C.
        /// </summary>
        private int _cpuTemperatureSensorCount;
        private int _cpuTemperatureValuePresentCount;
        private int _cpuTemperatureValueValidCount;
        private int _gpuTemperatureSensorCount;
        private int _gpuTemperatureValuePresentCount;
        private int _gpuTemperatureValueValidCount;

        public int HardwareCount { get; private set; }
        public int SuccessfulUpdates { get; private set; }
        public int FailedUpdates { get { return _updateFailures.Count; } }
        public int CpuTemperatureSensorCount { get { return _cpuTemperatureSensorCount; } }
        public int CpuTemperatureValueValidCount { get { return _cpuTemperatureValueValidCount; } }

        /// <summary>
        /// The first failure in visit order, or null when every update succeeded.
        /// </summary>
        public Exception FirstUpdateException
        {
            get
            {
                return _updateFailures.Count == 0 ? null : _updateFailures[0];
            }
        }

        /// <summary>
        /// Example: two failures give "System.IO.IOException:msg1|System.TimeoutException:msg2".
        /// Each message is cut to 160 characters and has any path removed. The result is "none"
        /// when nothing failed.
        /// </summary>
        public string ErrorSignature
        {
            get
            {
                if (_updateFailures.Count == 0)
                {
                    return "none";
                }
                var signatures = new List<string>();
                foreach (Exception failure in _updateFailures)
                {
                    signatures.Add(failure.GetType().FullName + ":" + SanitizeExceptionMessage(failure.Message, 160));
                }
                return string.Join("|", signatures.ToArray());
            }
        }

        public void RecordHardware(string hardwareType, string hardwareName)
        {
            HardwareCount++;
            _hardware.Add(SafeText(hardwareType, 80) + ":" + SafeText(hardwareName, 120));
        }

        /// <summary>
        /// Only the count is kept. The type and name arguments are not stored.
        /// </summary>
        public void RecordSuccess(string hardwareType, string hardwareName)
        {
            SuccessfulUpdates++;
        }

        public void RecordFailure(string hardwareType, string hardwareName, Exception exception)
        {
            // A null exception is replaced by a placeholder, so FailedUpdates still counts the
            // failure and the aggregate never holds a null.
            _updateFailures.Add(exception ?? new InvalidOperationException("A hardware update failed without an exception."));
        }

        public void RecordTemperatureCandidate(string label, string hardwareType, float? value)
        {
            bool valuePresent = value.HasValue;
            // valid requires a finite value from -30 to 150 inclusive.
            bool valid = valuePresent && !float.IsNaN(value.Value) && !float.IsInfinity(value.Value)
                && value.Value >= -30.0f && value.Value <= 150.0f;
            var candidate = new Dictionary<string, object>();
            candidate["label"] = SafeText(label, 120);
            candidate["sensor_type"] = "Temperature";
            candidate["hardware_type"] = SafeText(hardwareType, 80);
            candidate["value_present"] = valuePresent;
            candidate["value_valid"] = valid;
            bool valueRepresentable = valuePresent && !float.IsNaN(value.Value) && !float.IsInfinity(value.Value);
            candidate["value_c"] = valueRepresentable ? (object)value.Value : null;
            // Example: null gives unavailable with value_c null. NaN gives non_finite with value_c
            // null. 200 gives out_of_range with value_c 200. 45 gives valid.
            candidate["value_state"] = !valuePresent ? "unavailable" : !valueRepresentable
                ? "non_finite" : valid ? "valid" : "out_of_range";
            _temperatureCandidates.Add(candidate);
            string type = hardwareType ?? string.Empty;
            // Hardware types are matched by a case-insensitive substring test, so any type name
            // containing Cpu is counted here.
            if (type.IndexOf("Cpu", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _cpuTemperatureSensorCount++;
                if (valuePresent)
                {
                    _cpuTemperatureValuePresentCount++;
                }
                if (valid)
                {
                    _cpuTemperatureValueValidCount++;
                }
            }
            if (type.IndexOf("Gpu", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _gpuTemperatureSensorCount++;
                if (valuePresent)
                {
                    _gpuTemperatureValuePresentCount++;
                }
                if (valid)
                {
                    _gpuTemperatureValueValidCount++;
                }
            }
        }

        /// <summary>
        /// Counts come from two places. The cpu and gpu temperature_candidate_count keys count
        /// finite temperature readings in the passed list, while the sensor, present and valid
        /// counts come from candidates recorded during the walk. Example: one CPU sensor reading
        /// 200 gives candidate_count 1 and present 1, but valid 0.
        /// </summary>
        public IDictionary<string, object> ToProtocolObject(IList<SensorReading> readings)
        {
            int cpuTemperatures = 0;
            int gpuTemperatures = 0;
            string cpuSource = null;
            string gpuSource = null;
            foreach (SensorReading reading in readings)
            {
                if (string.Equals(reading.SensorType, SensorType.Temperature.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    string type = reading.HardwareType ?? string.Empty;
                    string label = reading.Name ?? string.Empty;
                    if (type.IndexOf("Cpu", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        cpuTemperatures++;
                        // The source label comes from the first CPU temperature in the list's
                        // order. With readings sorted by identifier, the same sensor wins on each
                        // sample.
                        if (cpuSource == null)
                        {
                            cpuSource = CpuMatchSource(label);
                        }
                    }
                    if (type.IndexOf("Gpu", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        gpuTemperatures++;
                        if (gpuSource == null)
                        {
                            gpuSource = "gpu_hardware_temperature";
                        }
                    }
                }
            }
            var protocol = new Dictionary<string, object>();
            protocol["hardware_count"] = HardwareCount;
            protocol["successful_updates"] = SuccessfulUpdates;
            protocol["failed_updates"] = FailedUpdates;
            protocol["hardware"] = _hardware.ToArray();
            protocol["temperature_candidate_count"] = _temperatureCandidates.Count;
            protocol["temperature_candidates"] = _temperatureCandidates.ToArray();
            protocol["cpu_temperature_candidate_count"] = cpuTemperatures;
            protocol["gpu_temperature_candidate_count"] = gpuTemperatures;
            protocol["cpu_temperature_sensor_count"] = _cpuTemperatureSensorCount;
            protocol["cpu_temperature_value_present_count"] = _cpuTemperatureValuePresentCount;
            protocol["cpu_temperature_value_valid_count"] = _cpuTemperatureValueValidCount;
            protocol["gpu_temperature_sensor_count"] = _gpuTemperatureSensorCount;
            protocol["gpu_temperature_value_present_count"] = _gpuTemperatureValuePresentCount;
            protocol["gpu_temperature_value_valid_count"] = _gpuTemperatureValueValidCount;
            protocol["cpu_temperature_present"] = cpuTemperatures > 0;
            protocol["gpu_temperature_present"] = gpuTemperatures > 0;
            protocol["cpu_temperature_source"] = cpuSource;
            protocol["gpu_temperature_source"] = gpuSource;
            // A reason is given only when no temperature of that kind was found. Otherwise the key
            // holds null.
            protocol["cpu_temperature_reason"] = cpuTemperatures > 0 ? null : TemperatureReason("cpu",
                _temperatureCandidates.Count, _cpuTemperatureSensorCount, _cpuTemperatureValuePresentCount,
                _cpuTemperatureValueValidCount);
            protocol["gpu_temperature_reason"] = gpuTemperatures > 0 ? null : TemperatureReason("gpu",
                _temperatureCandidates.Count, _gpuTemperatureSensorCount, _gpuTemperatureValuePresentCount,
                _gpuTemperatureValueValidCount);
            // If building the summary fails, temperature_values is absent and
            // temperature_values_error holds the exception type name. The rest of the dictionary
            // is still returned.
            try
            {
                protocol["temperature_values"] = TemperatureValueSummary();
            }
            catch (Exception exception)
            {
                protocol["temperature_values_error"] = exception.GetType().Name;
            }
            // Example: 3 nodes, 3 updated, 0 failed, 1 CPU and 1 GPU temperature, and 2 CPU
            // sensors with 2 values give "3|3|0|1|1|2|2|", followed by the hardware entries joined
            // by commas.
            protocol["topology_signature"] = HardwareCount.ToString(CultureInfo.InvariantCulture)
                + "|" + SuccessfulUpdates.ToString(CultureInfo.InvariantCulture)
                + "|" + FailedUpdates.ToString(CultureInfo.InvariantCulture)
                + "|" + cpuTemperatures.ToString(CultureInfo.InvariantCulture)
                + "|" + gpuTemperatures.ToString(CultureInfo.InvariantCulture)
                + "|" + _cpuTemperatureSensorCount.ToString(CultureInfo.InvariantCulture)
                + "|" + _cpuTemperatureValuePresentCount.ToString(CultureInfo.InvariantCulture)
                + "|" + string.Join(",", _hardware.ToArray());
            return protocol;
        }

        /// <summary>
        /// For cpu, gpu and superio, lists the best-ranked temperature candidates with label,
        /// value_c and value_state, plus the total found and the number left out.
        /// </summary>
        private IDictionary<string, object> TemperatureValueSummary()
        {
            var summary = new Dictionary<string, object>();
            string[] sources = new string[] { "cpu", "gpu", "superio" };
            for (int sourceIndex = 0; sourceIndex < sources.Length; sourceIndex++)
            {
                string source = sources[sourceIndex];
                var matching = new List<IDictionary<string, object>>();
                foreach (IDictionary<string, object> candidate in _temperatureCandidates)
                {
                    string type = Convert.ToString(candidate["hardware_type"], CultureInfo.InvariantCulture);
                    // cpu and gpu match as substrings of the hardware type, while superio needs
                    // the exact type SuperIO, ignoring case.
                    if (string.Equals(source, "superio", StringComparison.Ordinal)
                        ? string.Equals(type, "SuperIO", StringComparison.OrdinalIgnoreCase)
                        : type.IndexOf(source, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matching.Add(candidate);
                    }
                }
                matching.Sort(delegate(IDictionary<string, object> left, IDictionary<string, object> right)
                {
                    string leftLabel = Convert.ToString(left["label"], CultureInfo.InvariantCulture);
                    string rightLabel = Convert.ToString(right["label"], CultureInfo.InvariantCulture);
                    // Candidates are ordered by label rank, and ties fall back to ordinal label
                    // order, so the output is stable.
                    int ordered = TemperatureSummaryRank(leftLabel).CompareTo(TemperatureSummaryRank(rightLabel));
                    return ordered == 0 ? StringComparer.Ordinal.Compare(leftLabel, rightLabel) : ordered;
                });
                // Example: 11 CPU candidates give 8 entries, cpu_total 11 and cpu_omitted 3.
                // SuperIO keeps at most 4.
                int limit = source == "superio" ? 4 : 8;
                var values = new List<object>();
                for (int index = 0; index < Math.Min(limit, matching.Count); index++)
                {
                    IDictionary<string, object> candidate = matching[index];
                    var value = new Dictionary<string, object>();
                    value["label"] = SensorDiagnosticSession.SafeText(Convert.ToString(candidate["label"], CultureInfo.InvariantCulture), 80);
                    value["value_c"] = candidate["value_c"];
                    value["value_state"] = candidate["value_state"];
                    values.Add(value);
                }
                summary[source] = values.ToArray();
                summary[source + "_total"] = matching.Count;
                summary[source + "_omitted"] = Math.Max(0, matching.Count - values.Count);
            }
            return summary;
        }

        /// <summary>
        /// Lower ranks sort first. The distance and tjmax test runs before the others, so "Core Max
        /// Distance to TjMax" ranks 9 even though it also contains "core max". "CPU Package" ranks
        /// 0, "Tctl/Tdie" 1, "Core Max" 2, "Core Average" 3, and anything else 4.
        /// </summary>
        private static int TemperatureSummaryRank(string label)
        {
            string value = (label ?? "").ToLowerInvariant();
            if (value.IndexOf("distance", StringComparison.Ordinal) >= 0 || value.IndexOf("tjmax", StringComparison.Ordinal) >= 0)
            {
                return 9;
            }
            if (value.IndexOf("package", StringComparison.Ordinal) >= 0)
            {
                return 0;
            }
            if (value.IndexOf("tctl", StringComparison.Ordinal) >= 0 || value.IndexOf("tdie", StringComparison.Ordinal) >= 0)
            {
                return 1;
            }
            if (value.IndexOf("core max", StringComparison.Ordinal) >= 0)
            {
                return 2;
            }
            if (value.IndexOf("average", StringComparison.Ordinal) >= 0)
            {
                return 3;
            }
            return 4;
        }

        /// <summary>
        /// Checks run from the broadest cause to the narrowest. Example: 3 nodes, 2 updated, 5
        /// candidates, and 2 CPU sensors with values present but none in range give
        /// cpu_temperature_values_invalid. When candidates exist but none belong to this kind, the
        /// result is temperature_candidates_not_owned_by_cpu.
        /// </summary>
        private string TemperatureReason(string kind, int temperatureCount, int sensorCount, int valuePresentCount, int valueValidCount)
        {
            if (HardwareCount == 0)
            {
                return "no_hardware_nodes";
            }
            if (SuccessfulUpdates == 0)
            {
                return "all_hardware_updates_failed";
            }
            if (temperatureCount == 0)
            {
                return "no_temperature_sensors_exposed";
            }
            if (sensorCount > 0)
            {
                if (valuePresentCount == 0)
                {
                    return kind + "_temperature_values_unavailable";
                }
                if (valueValidCount == 0)
                {
                    return kind + "_temperature_values_invalid";
                }
            }
            return kind == "cpu" ? "temperature_candidates_not_owned_by_cpu" : "temperature_candidates_not_owned_by_gpu";
        }

        /// <summary>
        /// Tests run in order, so a label containing both "package" and "core" gives cpu_package.
        /// "CPU Core #1" and "Core Max" both give cpu_core.
        /// </summary>
        private static string CpuMatchSource(string label)
        {
            string value = (label ?? string.Empty).ToLowerInvariant();
            if (value.IndexOf("package", StringComparison.Ordinal) >= 0)
            {
                return "cpu_package";
            }
            if (value.IndexOf("tctl", StringComparison.Ordinal) >= 0 || value.IndexOf("tdie", StringComparison.Ordinal) >= 0)
            {
                return "cpu_tctl_tdie";
            }
            if (value.IndexOf("core", StringComparison.Ordinal) >= 0)
            {
                return "cpu_core";
            }
            if (value.IndexOf("average", StringComparison.Ordinal) >= 0)
            {
                return "cpu_average";
            }
            return "cpu_temperature_sensor";
        }

        /// <summary>
        /// Null or empty becomes "unknown". Line breaks become spaces before trimming, so the text
        /// stays on one line. A whitespace-only value trims to an empty string, not "unknown".
        /// </summary>
        private static string SafeText(string value, int maximum)
        {
            string text = string.IsNullOrEmpty(value) ? "unknown" : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.Length > maximum ? text.Substring(0, maximum) : text;
        }

        private static string SanitizeExceptionMessage(string value, int maximum)
        {
            return SanitizePathText(SafeText(value, maximum), maximum);
        }

        /// <summary>
        /// Backslashes become slashes, then everything from the first slash onward is replaced by
        /// [PATH]. Example: "Access denied C:\Temp\x" becomes "Access denied C:[PATH]".
        /// </summary>
        private static string SanitizePathText(string value, int maximum)
        {
            string text = (value ?? string.Empty).Replace('\\', '/');
            int pathSeparator = text.IndexOf("/", StringComparison.Ordinal);
            if (pathSeparator >= 0)
            {
                text = text.Substring(0, pathSeparator) + "[PATH]";
            }
            return text.Length > maximum ? text.Substring(0, maximum) : text;
        }

        /// <summary>
        /// Used by SampleWithDiagnostics when every update failed. The inner exceptions are the
        /// recorded failures in visit order.
        /// </summary>
        public AggregateException CreateAggregateException()
        {
            return new AggregateException(
                "Every discovered LibreHardwareMonitor hardware update failed ("
                + FailedUpdates.ToString(CultureInfo.InvariantCulture) + " failures).",
                _updateFailures);
        }
    }

    /// <summary>
    /// One sensor value together with its sensor and owning hardware identity. When built by
    /// UpdateAndCollect, Value is always finite.
    /// </summary>
    internal sealed class SensorReading
    {
        public SensorReading(string name, string sensorType, float value, string identifier, string hardwareName, string hardwareType)
        {
            Name = name;
            SensorType = sensorType;
            Value = value;
            Identifier = identifier;
            HardwareName = hardwareName;
            HardwareType = hardwareType;
        }

        public string Name { get; private set; }
        public string SensorType { get; private set; }
        public float Value { get; private set; }
        public string Identifier { get; private set; }
        public string HardwareName { get; private set; }
        public string HardwareType { get; private set; }

        /// <summary>
        /// Keys mirror the properties one to one.
        /// </summary>
        public IDictionary<string, object> ToProtocolObject()
        {
            var values = new Dictionary<string, object>();
            values["name"] = Name;
            values["sensor_type"] = SensorType;
            values["value"] = Value;
            values["identifier"] = Identifier;
            values["hardware_name"] = HardwareName;
            values["hardware_type"] = HardwareType;
            return values;
        }
    }
}
