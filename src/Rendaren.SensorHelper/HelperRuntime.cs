/*
 * Runs a line-oriented JSON request loop over standard input and output that returns hardware
 * sensor samples, either on demand or periodically from a background thread. The constructor
 * probes PawnIO access, with bounded startup retries and one service activation attempt, then
 * writes startup diagnostics and creates the hardware monitor. Run starts the sampling thread,
 * writes a ready message and dispatches each request line until end of input, an oversized line or
 * a shutdown command. Subscription and stop state are shared under _stateLock and signalled
 * through an AutoResetEvent. Every sample, PawnIO reprobe, monitor reinitialisation and response
 * header is serialised under _sampleLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Rendaren.SensorHelper {
    /// <summary>
    /// Owns the request loop on the calling thread and the sampling thread created in the
    /// constructor. Construct it, call Run, then Dispose; the sampling thread only starts inside
    /// Run.
    /// </summary>
    internal sealed class HelperRuntime : IDisposable {
        private const int ProtocolVersion = 1;
        private const int MinimumIntervalMilliseconds = 1000;
        private const int MaximumIntervalMilliseconds = 600000;
        /// <summary>
        /// Used twice: as the hard cap in ReadBoundedRequestLine and as the serializer's
        /// MaxJsonLength. A line can therefore never reach the parser longer than the serializer
        /// accepts.
        /// </summary>
        private const int MaximumRequestLineCharacters = 65536;
        private const int MaximumRequestRecursion = 32;
        /// <summary>
        /// Counts the first startup probe, so at most 7 retries follow it.
        /// </summary>
        private const int PawnIoStartupProbeAttempts = 8;
        private const int PawnIoStartupProbeDelayMilliseconds = 250;
        /// <summary>
        /// Total startup time allowed for retries, including sleeps and probe calls. With 7 retries
        /// of 250 ms each the sleeps alone come to 1750 ms, so slow probes can exhaust the budget
        /// before all attempts are used.
        /// </summary>
        private const int PawnIoStartupProbeBudgetMilliseconds = 2000;
        private const int PawnIoServiceActivationTimeoutMilliseconds = 1000;
        /// <summary>
        /// Starting point of the doubling backoff while the device is retryable. BoundedRetryDelay
        /// also uses it as the base for reinitialisation retries and as the early reprobe delay
        /// after a failed reinitialisation.
        /// </summary>
        private const int PawnIoUnavailableReprobeInitialMilliseconds = 1000;
        private const int PawnIoUnavailableReprobeMaximumMilliseconds = 30000;
        private const int PawnIoAvailableReprobeMilliseconds = 60000;
        /// <summary>
        /// Guards _disposed, _stopRequested, _subscribed, _subscriptionIntervalMilliseconds and
        /// _subscriptionId, which both threads read.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Serialises WriteSample, Dispose of the monitor and CreateBaseResponse. All changes to
        /// _access and to the PawnIO and reinitialisation counters happen either in the constructor
        /// or inside WriteSample, so they are only touched under this lock after construction.
        /// </summary>
        private readonly object _sampleLock = new object();
        private readonly HardwareMonitorService _monitor;
        private readonly Thread _subscriptionThread;
        /// <summary>
        /// Set on every subscribe, unsubscribe, stop or dispose so the sampling thread re-reads
        /// state at once. Because it auto-resets, a Set that arrives while a sample is being
        /// written is kept and wakes the next WaitOne immediately.
        /// </summary>
        private readonly AutoResetEvent _subscriptionChanged = new AutoResetEvent(false);
        private readonly JavaScriptSerializer _requestSerializer = new JavaScriptSerializer();
        private AccessInfo _access;
        /// <summary>
        /// MinValue makes the first heartbeat check in WriteSampleDiagnostics due straight away.
        /// </summary>
        private DateTime _lastSampleDiagnosticUtc = DateTime.MinValue;
        private string _lastSampleDiagnosticSignature;
        private int _pawnIoProbeCount;
        /// <summary>
        /// Number of the last startup attempt that actually probed, from 1 to
        /// PawnIoStartupProbeAttempts; CreateAccessProtocolObject subtracts it from
        /// _pawnIoProbeCount to count reprobes.
        /// </summary>
        private int _pawnIoStartupProbeCount;
        private long _pawnIoStartupProbeElapsedMilliseconds;
        private bool _pawnIoStartupProbeBudgetExhausted;
        private int _pawnIoDeviceTransitionCount;
        /// <summary>
        /// MinValue until the constructor schedules the first reprobe from the startup result.
        /// </summary>
        private DateTime _nextPawnIoProbeUtc = DateTime.MinValue;
        private string _lastPawnIoProbeTrigger = "startup";
        /// <summary>
        /// Current step of the unavailable-device backoff; ScheduleNextPawnIoProbe uses it and then
        /// doubles it, or resets it to this initial value.
        /// </summary>
        private int _pawnIoReprobeDelayMilliseconds =
            PawnIoUnavailableReprobeInitialMilliseconds;
        private int _hardwareMonitorGeneration;
        private int _hardwareMonitorReinitializeAttemptCount;
        private int _hardwareMonitorReinitializeCount;
        private int _hardwareMonitorReinitializeFailureCount;
        /// <summary>
        /// True only between a PawnIO transition to available and the next successful Reinitialize,
        /// or until the device becomes unavailable again.
        /// </summary>
        private bool _hardwareMonitorReinitializePending;
        private DateTime _nextHardwareMonitorReinitializeUtc = DateTime.MinValue;
        private string _hardwareMonitorReinitializeStatus = "not_required";
        private int? _pawnIoServiceActivationWin32Error;
        private long _pawnIoServiceActivationElapsedMilliseconds;
        private int _pawnIoServiceActivationAttemptCount;
        private string _pawnIoServiceActivationStatus = "not_required";
        private bool _disposed;
        private bool _stopRequested;
        private bool _subscribed;
        /// <summary>
        /// Same default as HandleSubscribe uses when interval_ms is absent; only read while
        /// _subscribed is true.
        /// </summary>
        private int _subscriptionIntervalMilliseconds = 5000;
        /// <summary>
        /// The request id echoed on every periodic sample, so a client can match them to the
        /// subscribe request.
        /// </summary>
        private object _subscriptionId;

        public HelperRuntime() {
            // Bounds the parser's input size and nesting depth for each request.
            _requestSerializer.MaxJsonLength = MaximumRequestLineCharacters;
            _requestSerializer.RecursionLimit = MaximumRequestRecursion;
            // The startup probe and activation attempt run before the monitor is created, and the
            // startup diagnostic is written from their results. CreateAccessProtocolObject reads
            // only PawnIO fields, so it can run while _monitor is still null.
            ProbePawnIoAtStartup();
            WritePawnIoStartupDiagnostic();
            var runtimeEvidence = SensorDiagnostics.Run(
                "runtime.evidence",
                () => SensorRuntimeEvidence.Collect(typeof(LibreHardwareMonitor.Hardware.Computer).Assembly));
            ProtocolWriter.WriteDiagnosticObject(
                "sensor_runtime_evidence",
                runtimeEvidence,
                null);
            // Generation 1 is set before the monitor is constructed, and the field matches it
            // afterwards; TryReinitializeHardwareMonitor advances both together.
            SensorDiagnostics.SetGeneration(1);
            _monitor = new HardwareMonitorService();
            _hardwareMonitorGeneration = 1;
            // The first reprobe time is derived from the final startup access state, so a
            // retryable device is reprobed after 1000 ms and an available one after 60000 ms.
            ScheduleNextPawnIoProbe(DateTime.UtcNow);
            _subscriptionThread = new Thread(SubscriptionLoop);
            _subscriptionThread.Name = "RENDAREN sensor sampling";
            // As a background thread it does not keep the process alive if Run returns while it is
            // still blocked.
            _subscriptionThread.IsBackground = true;
        }

        /// <summary>
        /// Returns 0 on every exit path. End of input, a closed or failing input stream, an
        /// oversized line and a shutdown request all leave the loop and then call RequestStop so
        /// the sampling thread also exits.
        /// </summary>
        public int Run() {
            _subscriptionThread.Start();
            // Ready is written after the sampling thread starts, but that thread only samples once
            // a subscribe request has set _subscribed.
            WriteReady();
            while (!IsStopRequested()) {
                string line;
                try {
                    line = ReadBoundedRequestLine();
                } catch (ObjectDisposedException) {
                    break;
                } catch (IOException exception) {
                    ProtocolWriter.WriteDiagnostic("Standard input failed", exception);
                    break;
                } catch (InvalidDataException exception) {
                    ProtocolWriter.WriteDiagnostic(
                        "Rejected an oversized NDJSON request",
                        exception);
                    WriteError(
                        null,
                        "request_too_large",
                        exception.Message,
                        true);
                    break;
                }

                // Null means end of input with nothing buffered.
                if (line == null) {
                    break;
                }

                // Blank and whitespace-only lines are skipped without any response.
                if (String.IsNullOrWhiteSpace(line)) {
                    continue;
                }

                HandleRequest(line);
            }

            RequestStop();
            return 0;
        }

        /// <summary>
        /// Setting _subscribed to false as well makes the sampling thread return on its next read
        /// instead of waiting out a long interval.
        /// </summary>
        public void RequestStop() {
            lock (_stateLock) {
                _stopRequested = true;
                _subscribed = false;
            }

            _subscriptionChanged.Set();
        }

        /// <summary>
        /// Idempotent: the flag is tested and set under _stateLock, so only the first caller
        /// proceeds.
        /// </summary>
        public void Dispose() {
            lock (_stateLock) {
                if (_disposed) {
                    return;
                }

                _disposed = true;
                _stopRequested = true;
                _subscribed = false;
            }

            _subscriptionChanged.Set();
            // The join is skipped when Dispose runs on the sampling thread itself, because a
            // thread cannot wait for its own exit. The 5000 ms limit keeps Dispose from blocking
            // indefinitely.
            if (_subscriptionThread.IsAlive && !Object.ReferenceEquals(Thread.CurrentThread, _subscriptionThread)) {
                _subscriptionThread.Join(5000);
            }

            // Taking _sampleLock lets any sample already running finish before the monitor it uses
            // is disposed.
            lock (_sampleLock) {
                _monitor.Dispose();
            }

            // Disposed last, after the sampling thread has been signalled and joined, or the join
            // timed out.
            _subscriptionChanged.Dispose();
        }

        /// <summary>
        /// Reads one UTF-16 unit at a time so the limit is enforced before the whole line is
        /// buffered. A trailing "\r" before "\n" is dropped, and a final line without "\n" is still
        /// returned at end of input.
        /// </summary>
        private static string ReadBoundedRequestLine() {
            var characters = new StringBuilder(256);
            while (true) {
                var value = Console.In.Read();
                if (value < 0) {
                    return characters.Length > 0 ? characters.ToString() : null;
                }

                if (value == '\n') {
                    if (
                        characters.Length > 0 &&
                        characters[characters.Length - 1] == '\r'
                    ) {
                        characters.Length = characters.Length - 1;
                    }

                    return characters.ToString();
                }

                // The check comes before appending, so a line of exactly 65536 characters is
                // accepted. The 65537th character other than the newline throws.
                if (characters.Length >= MaximumRequestLineCharacters) {
                    throw new InvalidDataException(
                        "An NDJSON request may not exceed " +
                        MaximumRequestLineCharacters.ToString(CultureInfo.InvariantCulture) +
                        " characters.");
                }

                characters.Append((char)value);
            }
        }

        /// <summary>
        /// Any parse failure is reported as invalid_json with a null id, because the id cannot be
        /// read. Valid JSON that is not an object, such as an array or a number, gives
        /// invalid_request. The id may be any JSON value and is echoed unchanged.
        /// </summary>
        private void HandleRequest(string line) {
            IDictionary<string, object> request;
            object id = null;
            try {
                var parsed = _requestSerializer.DeserializeObject(line);
                request = parsed as IDictionary<string, object>;
                if (request == null) {
                    WriteError(null, "invalid_request", "Each input line must be a JSON object.", false);
                    return;
                }

                request.TryGetValue("id", out id);
            } catch (Exception exception) {
                ProtocolWriter.WriteDiagnostic("Invalid JSON request", exception);
                WriteError(null, "invalid_json", "The input line is not valid JSON.", false);
                return;
            }

            object commandValue;
            if (!request.TryGetValue("command", out commandValue) || commandValue == null) {
                WriteError(id, "missing_command", "The command field is required.", false);
                return;
            }

            // The command is matched without regard to case, so "Sample" and "SAMPLE" both sample.
            // A non-string such as 5 becomes "5" and falls through to unknown_command.
            var command = Convert.ToString(commandValue, CultureInfo.InvariantCulture);
            if (String.Equals(command, "sample", StringComparison.OrdinalIgnoreCase)) {
                WriteSample(id);
            } else if (String.Equals(command, "subscribe", StringComparison.OrdinalIgnoreCase)) {
                HandleSubscribe(request, id);
            } else if (String.Equals(command, "unsubscribe", StringComparison.OrdinalIgnoreCase)) {
                HandleUnsubscribe(id);
            } else if (String.Equals(command, "shutdown", StringComparison.OrdinalIgnoreCase)) {
                HandleShutdown(id);
            } else if (String.Equals(command, "ping", StringComparison.OrdinalIgnoreCase)) {
                WriteAcknowledgement("pong", id, null);
            } else {
                WriteError(id, "unknown_command", "Unknown command: " + command, false);
            }
        }

        /// <summary>
        /// The interval defaults to 5000 when interval_ms is missing or null. Convert.ToInt32 also
        /// accepts numeric strings and rounds fractional values, so 2500.7 becomes 2501. Values it
        /// cannot convert or that overflow Int32 are reported as invalid_interval.
        /// </summary>
        private void HandleSubscribe(IDictionary<string, object> request, object id) {
            var interval = 5000;
            object intervalValue;
            if (request.TryGetValue("interval_ms", out intervalValue) && intervalValue != null) {
                try {
                    interval = Convert.ToInt32(intervalValue, CultureInfo.InvariantCulture);
                } catch (Exception) {
                    WriteError(id, "invalid_interval", "interval_ms must be an integer.", false);
                    return;
                }
            }

            // The range is inclusive: 1000 and 600000 are accepted, 999 is rejected.
            if (
                interval < MinimumIntervalMilliseconds ||
                interval > MaximumIntervalMilliseconds
            ) {
                WriteError(
                    id,
                    "invalid_interval",
                    "interval_ms must be between " +
                        MinimumIntervalMilliseconds +
                        " and " +
                        MaximumIntervalMilliseconds +
                        ".",
                    false);
                return;
            }

            // A second subscribe replaces the id and interval instead of adding another
            // subscription.
            lock (_stateLock) {
                _subscriptionId = id;
                _subscriptionIntervalMilliseconds = interval;
                _subscribed = true;
            }

            // The signal ends the sampling thread's current wait, so the new interval takes effect
            // at once rather than after the old one expires.
            _subscriptionChanged.Set();
            // The acknowledgement is written before the immediate first sample, so clients see
            // "subscribed" first. The next periodic sample comes about one interval later, because
            // the signal above restarted the loop's wait.
            WriteAcknowledgement("subscribed", id, interval);
            WriteSample(id);
        }

        private void HandleUnsubscribe(object id) {
            lock (_stateLock) {
                _subscribed = false;
                _subscriptionId = null;
            }

            // Wakes the sampling thread so it leaves the timed wait and blocks until the next
            // change.
            _subscriptionChanged.Set();
            WriteAcknowledgement("unsubscribed", id, null);
        }

        private void HandleShutdown(object id) {
            // Acknowledged before stopping; Run's loop then exits when it next checks
            // IsStopRequested.
            WriteAcknowledgement("shutdown", id, null);
            RequestStop();
        }

        /// <summary>
        /// State is copied under _stateLock and then used outside it, so sampling never holds
        /// _stateLock. A signalled wait means the state changed and the loop re-reads it without
        /// sampling; only a timeout produces a sample. Example: with a 5000 ms interval and no
        /// requests, WaitOne times out every 5000 ms plus the time to write each sample.
        /// </summary>
        private void SubscriptionLoop() {
            while (true) {
                bool stopRequested;
                bool subscribed;
                int interval;
                object id;
                lock (_stateLock) {
                    stopRequested = _stopRequested;
                    subscribed = _subscribed;
                    interval = _subscriptionIntervalMilliseconds;
                    id = _subscriptionId;
                }

                if (stopRequested) {
                    return;
                }

                if (!subscribed) {
                    // Blocks with no timeout until a subscribe, stop or dispose sets the event.
                    _subscriptionChanged.WaitOne();
                    continue;
                }

                if (!_subscriptionChanged.WaitOne(interval)) {
                    WriteSample(id);
                }
            }
        }

        private void WriteReady() {
            var response = CreateBaseResponse("ready", null);
            response["protocol"] = ProtocolVersion;
            // Lists the commands HandleRequest dispatches.
            response["capabilities"] = new[] { "sample", "subscribe", "unsubscribe", "shutdown", "ping" };
            ProtocolWriter.Write(response);
        }

        /// <summary>
        /// Called from both threads, via sample and subscribe requests and the subscription loop;
        /// _sampleLock keeps samples from overlapping. The PawnIO refresh runs first, so a device
        /// that has just become available marks reinitialisation pending and
        /// TryReinitializeHardwareMonitor acts on it within the same call, before readings are
        /// collected.
        /// </summary>
        private void WriteSample(object id) {
            lock (_sampleLock) {
                SensorDiagnosticScope assemble = null;
                try {
                    SensorDiagnostics.NextSample();
                    RefreshPawnIoAccessIfDue();
                    TryReinitializeHardwareMonitor();
                    var sample = SensorDiagnostics.Run(
                        "sample.collect",
                        () => _monitor.SampleWithDiagnostics());

                    // Only the assembly stage gets an explicit scope; the catch below fails it
                    // only if it was begun, so a failure during collection leaves assemble null.
                    assemble = SensorDiagnostics.Begin("sample.assemble");
                    var readings = sample.Readings;
                    var sensors = new List<object>(readings.Count);
                    foreach (var reading in readings) {
                        sensors.Add(reading.ToProtocolObject());
                    }

                    var diagnostic = sample.Diagnostics.ToProtocolObject(readings);
                    AddRuntimeDiagnostics(diagnostic);

                    var response = CreateBaseResponse("sample", id);
                    response["timestamp_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    // The hint depends on the number of readings collected in this sample and on
                    // the current access state.
                    response["driver_hint"] = GetDriverHint(readings.Count);
                    response["sensors"] = sensors;
                    response["gpu_adapters"] = sample.GpuAdapters;
                    response["diagnostics"] = diagnostic;
                    assemble.Complete();
                    ProtocolWriter.Write(response);
                    // Written after the response so the sample reaches the client first; it may be
                    // rate-limited and then write nothing.
                    WriteSampleDiagnostics(sample, diagnostic);
                } catch (Exception exception) {
                    if (assemble != null) {
                        assemble.Fail(exception);
                    }

                    ProtocolWriter.WriteDiagnostic("Sensor sample failed", exception);
                    // Sample failures are non-fatal: the request loop and any subscription
                    // continue, and the next sample tries again.
                    WriteError(id, "sample_failed", exception.Message, false);
                }
            }
        }

        /// <summary>
        /// Makes one probe, then one service activation attempt, then up to 7 more probes while
        /// ShouldRetryPawnIoDevice says the device is worth retrying. Each retry first sleeps
        /// min(250, remaining budget) ms. If the budget is spent before a sleep or after it, the
        /// loop stops and records that the budget was exhausted.
        /// </summary>
        private void ProbePawnIoAtStartup() {
            var stopwatch = Stopwatch.StartNew();
            _access = DetectPawnIoAccess("startup_initial");
            _pawnIoStartupProbeCount = 1;
            var activation = SensorDiagnostics.Run(
                "pawnio.service_activation",
                () => AccessInfo.TryActivatePawnIoService(
                    _access,
                    PawnIoServiceActivationTimeoutMilliseconds));
            _pawnIoServiceActivationStatus = activation.Status;
            _pawnIoServiceActivationWin32Error = activation.Win32Error;
            _pawnIoServiceActivationElapsedMilliseconds = activation.ElapsedMilliseconds;
            // Activation is attempted once only, after the first probe and before any retries, so
            // the later probes can observe the service it started.
            _pawnIoServiceActivationAttemptCount = activation.Attempted ? 1 : 0;

            for (
                var attempt = 2;
                attempt <= PawnIoStartupProbeAttempts &&
                AccessInfo.ShouldRetryPawnIoDevice(_access);
                attempt++
            ) {
                var remaining =
                    PawnIoStartupProbeBudgetMilliseconds - stopwatch.ElapsedMilliseconds;
                if (remaining <= 0) {
                    _pawnIoStartupProbeBudgetExhausted = true;
                    break;
                }

                // Example: with 150 ms of budget left the sleep is 150 ms, and the next elapsed
                // check then ends the loop without probing again.
                Thread.Sleep((int)Math.Min(
                    PawnIoStartupProbeDelayMilliseconds,
                    remaining));
                if (stopwatch.ElapsedMilliseconds >=
                    PawnIoStartupProbeBudgetMilliseconds) {
                    _pawnIoStartupProbeBudgetExhausted = true;
                    break;
                }

                _access = DetectPawnIoAccess("startup_retry");
                // Records the attempt number, so 3 here means the first probe plus two retries.
                _pawnIoStartupProbeCount = attempt;
            }

            stopwatch.Stop();
            _pawnIoStartupProbeElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Every probe, at startup or scheduled later, goes through here so _pawnIoProbeCount and
        /// the trigger label stay in step with _access.
        /// </summary>
        private AccessInfo DetectPawnIoAccess(string trigger) {
            var access = SensorDiagnostics.Run(
                "pawnio.probe",
                () => AccessInfo.Detect());
            _pawnIoProbeCount++;
            _lastPawnIoProbeTrigger = trigger;
            return access;
        }

        /// <summary>
        /// An available device is reprobed every 60000 ms and resets the backoff. A retryable
        /// unavailable device uses the current backoff and doubles it with a cap, giving 1000,
        /// 2000, 4000, 8000, 16000, then 30000 ms from then on. Any other state is reprobed every
        /// 60000 ms with the backoff reset.
        /// </summary>
        private void ScheduleNextPawnIoProbe(DateTime now) {
            int delay;
            if (_access.PawnIoDeviceAvailable == true) {
                delay = PawnIoAvailableReprobeMilliseconds;
                _pawnIoReprobeDelayMilliseconds =
                    PawnIoUnavailableReprobeInitialMilliseconds;
            } else if (AccessInfo.ShouldRetryPawnIoDevice(_access)) {
                delay = _pawnIoReprobeDelayMilliseconds;
                _pawnIoReprobeDelayMilliseconds = Math.Min(
                    _pawnIoReprobeDelayMilliseconds * 2,
                    PawnIoUnavailableReprobeMaximumMilliseconds);
            } else {
                delay = PawnIoAvailableReprobeMilliseconds;
                _pawnIoReprobeDelayMilliseconds =
                    PawnIoUnavailableReprobeInitialMilliseconds;
            }

            _nextPawnIoProbeUtc = now.AddMilliseconds(delay);
        }

        /// <summary>
        /// Runs only from WriteSample, so probes happen only as often as samples are taken. A probe
        /// that is due is not repeated until the newly scheduled time.
        /// </summary>
        private void RefreshPawnIoAccessIfDue() {
            var now = DateTime.UtcNow;
            if (IsDisposed() || now < _nextPawnIoProbeUtc) {
                return;
            }

            var previous = _access;
            var current = DetectPawnIoAccess("scheduled_reprobe");
            _access = current;
            // The next probe is scheduled from the new state before comparing, so the backoff
            // advances even when nothing changed.
            ScheduleNextPawnIoProbe(now);
            if (AccessInfo.HasSamePawnIoState(previous, current)) {
                return;
            }

            _pawnIoDeviceTransitionCount++;
            // Only a change from not available to available requests reinitialisation. MinValue
            // makes it eligible in the same WriteSample call.
            if (
                previous.PawnIoDeviceAvailable != true &&
                current.PawnIoDeviceAvailable == true
            ) {
                _hardwareMonitorReinitializePending = true;
                _hardwareMonitorReinitializeFailureCount = 0;
                _hardwareMonitorReinitializeStatus = "pending";
                _nextHardwareMonitorReinitializeUtc = DateTime.MinValue;
            } else if (current.PawnIoDeviceAvailable != true) {
                _hardwareMonitorReinitializePending = false;
                _hardwareMonitorReinitializeFailureCount = 0;
                _hardwareMonitorReinitializeStatus = "device_unavailable";
                _nextHardwareMonitorReinitializeUtc = DateTime.MinValue;
            }

            WritePawnIoTransitionDiagnostic(previous, current);
        }

        /// <summary>
        /// Runs only while reinitialisation is pending and its retry time has passed. The
        /// diagnostic generation is raised before Reinitialize so work inside it is labelled with
        /// the new generation, and on failure it is set back to the current value.
        /// </summary>
        private void TryReinitializeHardwareMonitor() {
            var now = DateTime.UtcNow;
            if (
                !_hardwareMonitorReinitializePending ||
                IsDisposed() ||
                now < _nextHardwareMonitorReinitializeUtc
            ) {
                return;
            }

            _hardwareMonitorReinitializeAttemptCount++;
            try {
                SensorDiagnostics.SetGeneration(_hardwareMonitorGeneration + 1);
                _monitor.Reinitialize();
                _hardwareMonitorGeneration++;
                _hardwareMonitorReinitializeCount++;
                _hardwareMonitorReinitializeFailureCount = 0;
                _hardwareMonitorReinitializePending = false;
                _hardwareMonitorReinitializeStatus = "succeeded";
                _nextHardwareMonitorReinitializeUtc = DateTime.MinValue;
                WriteHardwareMonitorReinitializeDiagnostic(null);
            } catch (Exception exception) {
                SensorDiagnostics.SetGeneration(_hardwareMonitorGeneration);
                _hardwareMonitorReinitializeFailureCount++;
                _hardwareMonitorReinitializeStatus = "failed";
                // The retry delay grows with consecutive failures; see BoundedRetryDelay.
                var delay = BoundedRetryDelay(_hardwareMonitorReinitializeFailureCount);
                _nextHardwareMonitorReinitializeUtc = now.AddMilliseconds(delay);
                // After a failure the next PawnIO probe is pulled forward to at most 1000 ms away,
                // so a device that went away is noticed soon and RefreshPawnIoAccessIfDue cancels
                // the pending retry.
                var lightweightProbeUtc = now.AddMilliseconds(
                    PawnIoUnavailableReprobeInitialMilliseconds);
                if (_nextPawnIoProbeUtc > lightweightProbeUtc) {
                    _nextPawnIoProbeUtc = lightweightProbeUtc;
                }

                WriteHardwareMonitorReinitializeDiagnostic(exception);
            }
        }

        /// <summary>
        /// Doubles 1000 ms once per failure after the first, capped at 30000 ms. Example: 1 gives
        /// 1000, 3 gives 4000, 6 gives 30000 because 32000 is capped. A count of 0 or less gives
        /// 1000, and the loop stops early once the cap is reached, so large counts cannot overflow.
        /// </summary>
        private static int BoundedRetryDelay(int failureCount) {
            var delay = PawnIoUnavailableReprobeInitialMilliseconds;
            for (
                var step = 1;
                step < failureCount &&
                delay < PawnIoUnavailableReprobeMaximumMilliseconds;
                step++
            ) {
                delay = Math.Min(
                    delay * 2,
                    PawnIoUnavailableReprobeMaximumMilliseconds);
            }
            return delay;
        }

        private IDictionary<string, object> CreateAccessProtocolObject() {
            var access = _access.ToProtocolObject();
            access["pawnio_probe_count"] = _pawnIoProbeCount;
            // Reprobes are all probes after startup; for example 5 probes with 3 startup attempts
            // give 2. Math.Max keeps the value at zero or above.
            access["pawnio_reprobe_count"] = Math.Max(
                0,
                _pawnIoProbeCount - _pawnIoStartupProbeCount);
            access["pawnio_startup_probe_attempts"] = _pawnIoStartupProbeCount;
            // Startup retries exclude the first probe, so 1 attempt gives 0 retries.
            access["pawnio_startup_retry_count"] = Math.Max(
                0,
                _pawnIoStartupProbeCount - 1);
            access["pawnio_startup_probe_elapsed_ms"] = _pawnIoStartupProbeElapsedMilliseconds;
            access["pawnio_startup_probe_budget_ms"] =
                PawnIoStartupProbeBudgetMilliseconds;
            access["pawnio_startup_probe_budget_exhausted"] =
                _pawnIoStartupProbeBudgetExhausted;
            access["pawnio_service_activation_attempt_count"] =
                _pawnIoServiceActivationAttemptCount;
            access["pawnio_service_activation_status"] =
                _pawnIoServiceActivationStatus;
            access["pawnio_service_activation_win32_error"] =
                _pawnIoServiceActivationWin32Error;
            access["pawnio_service_activation_elapsed_ms"] =
                _pawnIoServiceActivationElapsedMilliseconds;
            access["pawnio_last_probe_trigger"] = _lastPawnIoProbeTrigger;
            access["pawnio_next_probe_utc"] =
                _nextPawnIoProbeUtc.ToString("o", CultureInfo.InvariantCulture);
            access["pawnio_device_transition_count"] = _pawnIoDeviceTransitionCount;
            access["hardware_monitor_generation"] = _hardwareMonitorGeneration;
            access["hardware_monitor_reinitialize_pending"] =
                _hardwareMonitorReinitializePending;
            access["hardware_monitor_reinitialize_attempt_count"] =
                _hardwareMonitorReinitializeAttemptCount;
            access["hardware_monitor_reinitialize_count"] =
                _hardwareMonitorReinitializeCount;
            access["hardware_monitor_reinitialize_status"] =
                _hardwareMonitorReinitializeStatus;
            return access;
        }

        /// <summary>
        /// Extends the collected topology signature with the PawnIO device state and the monitor
        /// generation and status, such as "...|pawnio:S|monitor:2:succeeded". A device transition
        /// or reinitialisation therefore changes the signature, and WriteSampleDiagnostics then
        /// emits a detailed record.
        /// </summary>
        private void AddRuntimeDiagnostics(IDictionary<string, object> diagnostic) {
            diagnostic["pawnio_access"] = CreateAccessProtocolObject();
            diagnostic["hardware_monitor_generation"] = _hardwareMonitorGeneration;
            diagnostic["hardware_monitor_reinitialize_status"] =
                _hardwareMonitorReinitializeStatus;
            // A null topology signature becomes an empty string here, so the appended parts are
            // still added.
            var topologySignature = Convert.ToString(
                diagnostic["topology_signature"],
                CultureInfo.InvariantCulture);
            diagnostic["topology_signature"] = topologySignature +
                "|pawnio:" + _access.DeviceStateSignature +
                "|monitor:" + _hardwareMonitorGeneration.ToString(
                    CultureInfo.InvariantCulture) +
                ":" + _hardwareMonitorReinitializeStatus;
        }

        private void WritePawnIoStartupDiagnostic() {
            var diagnostic = new Dictionary<string, object>();
            diagnostic["access"] = CreateAccessProtocolObject();
            diagnostic["maximum_attempts"] = PawnIoStartupProbeAttempts;
            diagnostic["retry_delay_ms"] = PawnIoStartupProbeDelayMilliseconds;
            diagnostic["budget_ms"] = PawnIoStartupProbeBudgetMilliseconds;
            diagnostic["budget_exhausted"] = _pawnIoStartupProbeBudgetExhausted;
            ProtocolWriter.WriteDiagnosticObject(
                "pawnio_startup_probe_complete",
                diagnostic,
                null);
        }

        private void WritePawnIoTransitionDiagnostic(
            AccessInfo previous,
            AccessInfo current
        ) {
            var diagnostic = new Dictionary<string, object>();
            diagnostic["transition_count"] = _pawnIoDeviceTransitionCount;
            diagnostic["previous"] = previous.ToProtocolObject();
            diagnostic["current"] = current.ToProtocolObject();
            diagnostic["monitor_reinitialize_pending"] =
                _hardwareMonitorReinitializePending;
            ProtocolWriter.WriteDiagnosticObject(
                "pawnio_device_state_changed",
                diagnostic,
                null);
        }

        private void WriteHardwareMonitorReinitializeDiagnostic(Exception exception) {
            var diagnostic = new Dictionary<string, object>();
            diagnostic["status"] = _hardwareMonitorReinitializeStatus;
            diagnostic["attempt_count"] = _hardwareMonitorReinitializeAttemptCount;
            diagnostic["success_count"] = _hardwareMonitorReinitializeCount;
            diagnostic["failure_count"] = _hardwareMonitorReinitializeFailureCount;
            diagnostic["monitor_generation"] = _hardwareMonitorGeneration;
            diagnostic["access"] = CreateAccessProtocolObject();
            ProtocolWriter.WriteDiagnosticObject(
                "hardware_monitor_reinitialize",
                diagnostic,
                exception);
        }

        private bool IsDisposed() {
            lock (_stateLock) {
                return _disposed;
            }
        }

        private void WriteAcknowledgement(string type, object id, int? interval) {
            var response = CreateBaseResponse(type, id);
            if (interval.HasValue) {
                response["interval_ms"] = interval.Value;
            }

            ProtocolWriter.Write(response);
        }

        /// <summary>
        /// Writes the sample diagnostic only when the topology-plus-error signature differs from
        /// the last one written ("detailed"), or when 60 seconds have passed since then
        /// ("summary"). The first sample is always detailed, because the stored signature starts
        /// null. Both stored values are updated only when something is written.
        /// </summary>
        private void WriteSampleDiagnostics(
            HardwareSampleResult sample,
            IDictionary<string, object> diagnostic
        ) {
            var signature = Convert.ToString(diagnostic["topology_signature"], CultureInfo.InvariantCulture);
            var now = DateTime.UtcNow;
            var error = sample.Diagnostics.ErrorSignature;
            signature += "|" + error;
            var signatureChanged = !String.Equals(signature, _lastSampleDiagnosticSignature, StringComparison.Ordinal);
            var heartbeatDue = (now - _lastSampleDiagnosticUtc) >= TimeSpan.FromSeconds(60);
            if (!signatureChanged && !heartbeatDue) {
                return;
            }

            // The kind is added to the same dictionary already placed in the response, after that
            // response was written.
            diagnostic["diagnostic_kind"] = signatureChanged ? "detailed" : "summary";
            ProtocolWriter.WriteDiagnosticObject("sensor_sample", diagnostic, sample.Diagnostics.FirstUpdateException);
            _lastSampleDiagnosticSignature = signature;
            _lastSampleDiagnosticUtc = now;
        }

        private void WriteError(object id, string code, string message, bool fatal) {
            var response = CreateBaseResponse("error", id);
            response["code"] = code;
            // Keeps each error response on one line so the newline-delimited framing is not
            // broken.
            response["message"] = SanitizeMessage(message);
            response["fatal"] = fatal;
            ProtocolWriter.Write(response);
        }

        /// <summary>
        /// Takes _sampleLock so the access fields and sample sequence are read consistently with
        /// sampling. Monitor locks are re-entrant, so calls from inside WriteSample do not
        /// deadlock, but a ping or error on the request thread waits while another thread is
        /// sampling.
        /// </summary>
        private Dictionary<string, object> CreateBaseResponse(string type, object id) {
            lock (_sampleLock) {
            var response = new Dictionary<string, object>();
            response["type"] = type;
            response["id"] = id;
            response["backend"] = "LibreHardwareMonitor";
            response["backend_version"] = _monitor.BackendVersion;
            response["sensor_revision"] = AmdTemperatureWorker.Revision;
            response["diagnostic_revision"] = SensorDiagnostics.Revision;
            response["helper_run_id"] = SensorDiagnostics.RunId;
            response["sample_sequence"] = SensorDiagnostics.SampleSequence;
            response["access"] = CreateAccessProtocolObject();
            return response;
            }
        }

        /// <summary>
        /// A null PawnIoInstalled counts as not installed in both checks, and a null IsElevated
        /// counts as not elevated. Example: 12 readings with IsElevated null and PawnIoInstalled
        /// false give "limited_access_possible"; 0 readings with PawnIoInstalled null give
        /// "pawnio_may_be_required". A null hint is returned when PawnIO is known installed, or
        /// when the process is known elevated and some readings were collected.
        /// </summary>
        private string GetDriverHint(int sensorCount) {
            if (sensorCount == 0 && (_access.PawnIoInstalled == false || _access.PawnIoInstalled == null)) {
                return "pawnio_may_be_required";
            }

            if (_access.IsElevated != true && _access.PawnIoInstalled != true) {
                return "limited_access_possible";
            }

            return null;
        }

        private bool IsStopRequested() {
            lock (_stateLock) {
                return _stopRequested;
            }
        }

        /// <summary>
        /// Null or empty messages become "Unknown error."; carriage returns and line feeds become
        /// spaces, so "a\r\nb" becomes "a  b".
        /// </summary>
        private static string SanitizeMessage(string message) {
            if (String.IsNullOrEmpty(message)) {
                return "Unknown error.";
            }

            return message.Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
