/*
 * Records nested, timed diagnostic stages and sends them as dictionaries to two caller-supplied
 * callbacks. It also gathers one-off evidence about a backend assembly and a driver's registry
 * entries. The static facade holds one session. Each Begin call opens a scope, emits a "start"
 * progress event, and pushes the operation id on a per-thread stack. Completing or failing the
 * scope pops that id, emits an "end" or "error" event and, for failed, slow or selected stages, a
 * rate-limited summary. Every path swallows its own exceptions, so diagnostics never throw into
 * the caller, except that Run rethrows the action's own exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Rendaren.SensorHelper
{
  /// <summary>
  /// Process-wide entry point. Until Enable succeeds, every member returns null, 0 or an inert
  /// scope, so callers need no checks.
  /// </summary>
  internal static class SensorDiagnostics
  {
    /// <summary>
    /// Stamped into every progress, summary and evidence payload so consumers can tell which
    /// payload format they are reading.
    /// </summary>
    internal const string Revision = "sensor-diagnostics-1";
    private static SensorDiagnosticSession _session;
    /// <summary>
    /// Each call replaces any earlier session with a fresh 32-hex-character run id and restarts the
    /// operation and sample counters. If construction throws, the session is cleared and
    /// diagnostics go quiet.
    /// </summary>
    public static void Enable(Action<IDictionary<string, object>> progress, Action<IDictionary<string, object>> summary) { try { _session = new SensorDiagnosticSession(progress, summary, null, Process.GetCurrentProcess().Id, Guid.NewGuid().ToString("N")); } catch (Exception) { _session = null; } }
    public static string RunId { get { return _session == null ? null : _session.RunId; } }
    public static long SampleSequence { get { return _session == null ? 0L : _session.SampleSequence; } }
    public static void SetGeneration(int generation) { if (_session != null) _session.SetGeneration(generation); }
    public static void NextSample() { if (_session != null) _session.NextSample(); }
    public static SensorDiagnosticScope Begin(string stage) { return Begin(stage, null, null, null); }
    /// <summary>
    /// A scope built with a null session ignores Complete and Fail, so callers can use the same
    /// pattern whether or not diagnostics are enabled.
    /// </summary>
    public static SensorDiagnosticScope Begin(string stage, string hardwareType, string hardwareName, string hardwareIdentifier) { return _session == null ? new SensorDiagnosticScope(null, null, 0) : _session.Begin(stage, hardwareType, hardwareName, hardwareIdentifier); }
    /// <summary>
    /// Completes the scope only after the action returns. On an exception it records the failure
    /// and rethrows the original exception unchanged.
    /// </summary>
    public static T Run<T>(string stage, Func<T> action) { var scope = Begin(stage); try { var result = action(); scope.Complete(); return result; } catch (Exception exception) { scope.Fail(exception); throw; } }
  }

  internal sealed class SensorDiagnosticSession
  {
    private const int MaximumSummaryKeys = 64;
    private const long SummaryIntervalMilliseconds = 30000;
    private const long SlowStageMilliseconds = 1000;
    /// <summary>
    /// Each thread has its own stack of open operation ids. Parent ids therefore reflect nesting on
    /// the calling thread only; a stage begun on another thread gets parent 0.
    /// </summary>
    private readonly ThreadLocal<Stack<long>> _parents = new ThreadLocal<Stack<long>>(delegate () { return new Stack<long>(); });
    private readonly Action<IDictionary<string, object>> _progress;
    private readonly Action<IDictionary<string, object>> _summary;
    private readonly Func<long> _clock;
    private readonly object _gate = new object();
    private readonly int _processId;
    private readonly Dictionary<string, long> _lastSummary = new Dictionary<string, long>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _hardwareFingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Incremented only inside Emit under _gate, so sequence numbers follow the order in which
    /// progress callbacks run.
    /// </summary>
    private long _sequence;
    private long _operation;
    private long _sampleSequence;
    private int _generation;

    /// <summary>
    /// A null clock falls back to the Stopwatch-based millisecond clock; tests can pass their own
    /// to control elapsed times.
    /// </summary>
    internal SensorDiagnosticSession(Action<IDictionary<string, object>> progress, Action<IDictionary<string, object>> summary, Func<long> clock, int processId, string runId)
    { _progress = progress; _summary = summary; _clock = clock ?? MonotonicMilliseconds; _processId = processId; RunId = runId; }
    public string RunId { get; private set; }
    public long SampleSequence { get { return Interlocked.Read(ref _sampleSequence); } }
    public void SetGeneration(int generation) { Interlocked.Exchange(ref _generation, generation); }
    public void NextSample() { Interlocked.Increment(ref _sampleSequence); }
    /// <summary>
    /// Converts ticks to milliseconds. With a frequency of 10,000,000 ticks per second, a timestamp
    /// of 25,000,000 gives 2500.
    /// </summary>
    private static long MonotonicMilliseconds() { return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency)); }

    internal SensorDiagnosticScope Begin(string stage, string hardwareType, string hardwareName, string hardwareIdentifier)
    {
      try
      {
        // Operation ids start at 1, which leaves 0 free to mean "no parent" on the next lines.
        var started = _clock(); var operation = Interlocked.Increment(ref _operation);
        var parents = _parents.Value;
        var fields = new Dictionary<string, object>();
        fields["operation_id"] = operation;
        fields["parent_operation_id"] = parents.Count == 0 ? 0L : parents.Peek();
        fields["stage"] = SafeText(stage, 64);
        fields["generation"] = _generation;
        fields["sample_sequence"] = SampleSequence;
        // Hardware fields are added only when a type is given. The identifier is stored only as a
        // short hash, never as raw text.
        if (!string.IsNullOrEmpty(hardwareType)) { fields["hardware_type"] = SafeText(hardwareType, 80); fields["hardware_name"] = SafeText(hardwareName, 80); fields["hardware_id"] = Fingerprint(hardwareIdentifier); }
        // Pushed after the start fields are built, so this operation's own parent is the previous
        // top of the stack.
        parents.Push(operation);
        Emit(fields, "start", started, null, null);
        return new SensorDiagnosticScope(this, fields, started);
      }
      catch (Exception) { return new SensorDiagnosticScope(null, null, 0); }
    }

    internal void Finish(IDictionary<string, object> fields, long started, Exception exception)
    {
      try
      {
        // Elapsed time is clamped to zero so a clock that steps backwards cannot report a negative
        // duration.
        var now = _clock(); var elapsed = Math.Max(0L, now - started);
        var parents = _parents.Value;
        var operation = Convert.ToInt64(fields["operation_id"], CultureInfo.InvariantCulture);
        // The id is popped only when it is on top. A scope finished out of order or on another
        // thread leaves this thread's stack unchanged.
        if (parents.Count > 0 && parents.Peek() == operation) parents.Pop();
        Emit(fields, exception == null ? "end" : "error", now, elapsed, exception);
        var stage = Convert.ToString(fields["stage"], CultureInfo.InvariantCulture);
        // Summaries go out for errors, for stages taking at least 1000 ms, and always for the two
        // named startup stages.
        var unusual = exception != null || elapsed >= SlowStageMilliseconds || stage == "runtime.initialize" || stage == "monitor.open";
        if (unusual) EmitSummary(fields, now, elapsed, exception);
      }
      catch (Exception) { }
    }

    private void Emit(IDictionary<string, object> fields, string phase, long now, long? elapsed, Exception exception)
    {
      // Holding the lock across the callback serialises progress callbacks and keeps sequence
      // numbers in delivery order. A throwing callback is ignored.
      lock (_gate)
      {
        // Copies the scope's fields, so the shared fields dictionary is not changed when envelope
        // keys are added.
        var payload = new Dictionary<string, object>(fields);
        payload["type"] = "progress";
        payload["diagnostic_revision"] = SensorDiagnostics.Revision;
        payload["helper_run_id"] = RunId;
        payload["process_id"] = _processId;
        payload["sequence"] = ++_sequence;
        payload["timestamp_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        payload["monotonic_ms"] = now;
        payload["phase"] = phase;
        if (elapsed.HasValue) payload["elapsed_ms"] = elapsed.Value;
        if (exception != null) payload["exception_type"] = SafeText(exception.GetType().Name, 80);
        if (_progress != null) { try { _progress(payload); } catch (Exception) { } }
      }
    }

    private void EmitSummary(IDictionary<string, object> fields, long now, long elapsed, Exception exception)
    {
      // The rate-limit key combines stage, hardware hash and outcome. For example, a slow
      // "monitor.open" with no hardware gives "monitor.open::slow".
      var hardwareId = fields.ContainsKey("hardware_id") ? Convert.ToString(fields["hardware_id"], CultureInfo.InvariantCulture) : string.Empty;
      var key = Convert.ToString(fields["stage"], CultureInfo.InvariantCulture) + ":" + hardwareId + ":" + (exception == null ? "slow" : exception.GetType().Name);
      Dictionary<string, object> payload;
      lock (_gate)
      {
        // The same key is reported at most once per 30 seconds of monotonic time; later repeats
        // inside that window are dropped.
        long last; if (_lastSummary.TryGetValue(key, out last) && now - last < SummaryIntervalMilliseconds) return;
        // After 64 distinct keys are stored, summaries for new keys are dropped, while known keys
        // keep their 30-second limit.
        if (_lastSummary.Count >= MaximumSummaryKeys && !_lastSummary.ContainsKey(key)) return;
        _lastSummary[key] = now;
        // Unlike progress events, summaries carry no type, sequence or UTC timestamp fields.
        payload = new Dictionary<string, object>(fields);
        payload["diagnostic_revision"] = SensorDiagnostics.Revision;
        payload["helper_run_id"] = RunId;
        payload["process_id"] = _processId;
        payload["monotonic_ms"] = now;
        payload["elapsed_ms"] = elapsed;
        payload["phase"] = exception == null ? "end" : "error";
        if (exception != null) payload["exception_type"] = SafeText(exception.GetType().Name, 80);
        if (_summary != null) { try { _summary(payload); } catch (Exception) { } }
      }
    }

    internal static string SafeText(string value, int maximum)
    {
      // Null becomes empty and line breaks become spaces, so every value stays on one line.
      var text = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
      // Any backslash, slash or colon replaces the whole value. For example, "C:\drivers" becomes
      // "[redacted]". Otherwise the text is cut to the maximum length.
      if (text.IndexOf('\\') >= 0 || text.IndexOf('/') >= 0 || text.IndexOf(':') >= 0) return "[redacted]";
      return text.Length <= maximum ? text : text.Substring(0, maximum);
    }

    private string Fingerprint(string value)
    {
      var text = value ?? string.Empty;
      // Identifiers longer than 512 characters are truncated first, so two inputs sharing those
      // 512 characters get the same fingerprint.
      if (text.Length > 512) text = text.Substring(0, 512);
      string cached;
      lock (_gate) { if (_hardwareFingerprints.TryGetValue(text, out cached)) return cached; }
      using (var sha = SHA256.Create())
      {
        var hashed = sha.ComputeHash(Encoding.UTF8.GetBytes(text)); var output = new StringBuilder(16);
        // Keeps the first 8 hash bytes as 16 lowercase hex characters.
        for (int i = 0; i < 8; i++) output.Append(hashed[i].ToString("x2", CultureInfo.InvariantCulture));
        var result = output.ToString();
        // The cache holds at most 64 entries; beyond that, fingerprints are recomputed on each
        // call. Two threads may both compute the same value, which is harmless because the result
        // is identical.
        lock (_gate) { if (_hardwareFingerprints.Count < MaximumSummaryKeys) _hardwareFingerprints[text] = result; }
        return result;
      }
    }
  }

  /// <summary>
  /// Handle returned by Begin. The first Complete or Fail wins, and later calls do nothing.
  /// </summary>
  internal sealed class SensorDiagnosticScope
  {
    private readonly SensorDiagnosticSession _session;
    private readonly IDictionary<string, object> _fields;
    private readonly long _started;
    private int _finished;

    internal SensorDiagnosticScope(SensorDiagnosticSession session, IDictionary<string, object> fields, long started)
    { _session = session; _fields = fields; _started = started; }

    public void Complete() { Finish(null); }
    public void Fail(Exception exception) { Finish(exception); }
    /// <summary>
    /// The atomic exchange ensures that only one finish reaches the session even when threads race.
    /// </summary>
    private void Finish(Exception exception) { if (Interlocked.Exchange(ref _finished, 1) == 0 && _session != null) _session.Finish(_fields, _started, exception); }
  }

  internal static class SensorRuntimeEvidence
  {
    /// <summary>
    /// If collection fails outside its inner handlers, for example when reading the version, only
    /// the revision and the exception type name are returned.
    /// </summary>
    public static IDictionary<string, object> Collect(Assembly backend)
    {
      try { return CollectCore(backend); }
      catch (Exception exception) { return new Dictionary<string, object> { { "diagnostic_revision", SensorDiagnostics.Revision }, { "evidence_error", exception.GetType().Name } }; }
    }

    private static IDictionary<string, object> CollectCore(Assembly backend)
    {
      var evidence = new Dictionary<string, object>();
      evidence["diagnostic_revision"] = SensorDiagnostics.Revision;
      evidence["helper_run_id"] = SensorDiagnostics.RunId;
      evidence["backend_version"] = backend.GetName().Version.ToString();
      try
      {
        // The backend and registry sections each have their own catch, so a failure in one still
        // keeps the other's evidence.
        var path = backend.Location; var info = new FileInfo(path); evidence["backend_size_bytes"] = info.Length;
        const int maximum = 32 * 1024 * 1024;
        // The file is hashed only when it is 32 MiB or smaller. A null hash means the stream grew
        // past that limit while being read.
        if (info.Length <= maximum) using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        { evidence["backend_sha256"] = HashBounded(input, maximum); if (evidence["backend_sha256"] == null) evidence["backend_hash_status"] = "size_changed_or_limit"; }
        else evidence["backend_hash_status"] = "size_limit";
      }
      catch (Exception exception) { evidence["backend_evidence_error"] = exception.GetType().Name; }
      try
      {
        // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same keys as a
        // 64-bit one.
        using (var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
        using (var service = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO", false))
        using (var uninstall = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO", false))
        {
          evidence["pawnio_service_registered"] = service != null;
          evidence["pawnio_registry_view"] = "registry64";
          if (service != null)
          {
            // Start and Type are kept only as integers; any other value type is reported as null.
            var start = service.GetValue("Start"); var type = service.GetValue("Type"); evidence["pawnio_service_start"] = start is int ? start : null; evidence["pawnio_service_type"] = type is int ? type : null;
            // Only the image file name is compared, ignoring case, so the full path never leaves
            // this method.
            var image = Convert.ToString(service.GetValue("ImagePath"), CultureInfo.InvariantCulture); evidence["pawnio_image_name"] = string.Equals(Path.GetFileName(image), "PawnIO.sys", StringComparison.OrdinalIgnoreCase) ? "PawnIO.sys" : "other_or_missing";
          }
          // The version is passed through SafeText, so a value containing a slash or colon is
          // reported as "[redacted]".
          evidence["pawnio_installed_version"] = uninstall == null ? null : SensorDiagnosticSession.SafeText(Convert.ToString(uninstall.GetValue("DisplayVersion"), CultureInfo.InvariantCulture), 48);
        }
      }
      catch (Exception exception) { evidence["pawnio_evidence_error"] = exception.GetType().Name; }
      return evidence;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the whole stream, or null if it holds more than
    /// maximumBytes. An empty stream hashes to the digest of empty input.
    /// </summary>
    internal static string HashBounded(Stream input, int maximumBytes)
    {
      using (var sha = SHA256.Create())
      {
        var buffer = new byte[1024 * 16]; int total = 0;
        while (true)
        {
          // Each read asks for at most one byte beyond the limit, so overflow is detected without
          // reading much further. With a limit of 10 and 10 bytes already read, the next read asks
          // for 1 byte, and getting it returns null.
          var read = input.Read(buffer, 0, Math.Min(buffer.Length, maximumBytes - total + 1)); if (read == 0) break; total += read; if (total > maximumBytes) return null; sha.TransformBlock(buffer, 0, read, buffer, 0);
        }
        sha.TransformFinalBlock(new byte[0], 0, 0); return BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
      }
    }
  }
}
