/*
 * Reads an AMD GPU temperature through the ADLX runtime, keeping the session open across Read
 * calls. The first Read, or the first after a failure or Dispose, loads amdadlx64.dll, initializes
 * ADLX at the version the runtime reports, and keeps the system pointer and Terminate export for
 * later reads. ReadSystem walks the native interfaces by calling fixed method-table slots through
 * Method and releases each reference in a finally. Read then rejects a sample whose timestamp is
 * missing or has stayed the same for more than 3000 ms.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Rendaren.SensorHelper {
	sealed class AdlxTemperatureReader : IAmdTemperatureReader, IDisposable {
		// Every interface obtained by this reader is released.
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Version(out ulong version);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Initialize(ulong version, out IntPtr system);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Terminate();
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate uint GetSize(IntPtr self);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int At(IntPtr self, uint index, out IntPtr value);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int GetGpuObject(IntPtr self, IntPtr gpu, out IntPtr value);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int GetObject(IntPtr self, out IntPtr value);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int GetString(IntPtr self, out IntPtr value);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int GetTime(IntPtr self, out long value);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int GetDouble(IntPtr self, out double value);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int GetBool(IntPtr self, out byte value);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int ReleaseObject(IntPtr self);

		// A COM object is an object pointer to a method-table pointer.
		internal static T Method<T>(IntPtr instance, int slot) where T : class {
			// Reads the method-table pointer stored at the start of the object, then the function
			// pointer slot entries further on. In a 64-bit process, slot 3 sits at byte offset 24.
			if (instance == IntPtr.Zero) throw new ArgumentException("null_interface");
			IntPtr table = Marshal.ReadIntPtr(instance);
			IntPtr code = Marshal.ReadIntPtr(table, slot * IntPtr.Size);
			return Marshal.GetDelegateForFunctionPointer(code, typeof(T)) as T;
		}

		static void Release(IntPtr instance) {
			// Zero pointers are skipped, so finally blocks can release every variable whether or
			// not it was ever filled.
			if (instance != IntPtr.Zero) Method<ReleaseObject>(instance, 1)(instance);
		}

		SystemGpuLibrary _library;
		/// <summary>
		/// Nonzero only while an initialized session is open; Read uses it to decide whether to
		/// initialize.
		/// </summary>
		IntPtr _system = IntPtr.Zero;
		Terminate _terminate;
		// The runtime version reported when the session was initialized.
		string _runtimeVersion;
		// A missing or unchanged sample timestamp means there is no current value.
		long? _lastTimestamp; long _timestampChangedAt;

		public string Source { get { return "amd_adlx"; } }

		public double? Read(string device, System.Collections.Generic.Dictionary<string,object> diagnostic) {
			if (_system == IntPtr.Zero) {
				// Clears state left by an earlier failed attempt before loading again, such as a
				// library that was loaded but whose initialization failed.
				Dispose();
				SystemGpuLibrary library = new SystemGpuLibrary("amdadlx64.dll", diagnostic);
				_library = library;
				Version version = library.Function<Version>("ADLXQueryFullVersion");
				Initialize initialize = library.Function<Initialize>("ADLXInitialize");
				Terminate terminate = library.Function<Terminate>("ADLXTerminate");
				if (version == null || initialize == null || terminate == null) {
					diagnostic["status"] = "entrypoint_unavailable"; return null;
				}
				ulong runtimeVersion;
				int status = version(out runtimeVersion);
				diagnostic["version_status"] = status;
				diagnostic["runtime_api_version"] = runtimeVersion.ToString("X16", System.Globalization.CultureInfo.InvariantCulture);
				if (status != 0) return null;
				status = initialize(runtimeVersion, out IntPtr system);
				diagnostic["initialize_status"] = status;
				if (status != 0 || system == IntPtr.Zero) return null;
				// runtime_version was written by the SystemGpuLibrary constructor from the DLL
				// file version. It is cached because later reads skip that constructor.
				_system = system; _terminate = terminate; _runtimeVersion = diagnostic.ContainsKey("runtime_version") ? diagnostic["runtime_version"] as string : null;
			}
			// Each call receives a fresh dictionary, so the session fields are written again even
			// when the session is reused.
			diagnostic["runtime"] = "amdadlx64.dll";
			diagnostic["runtime_version"] = _runtimeVersion;
			diagnostic["session_initialized"] = true;
			double? raw = ReadSystem(_system, device, diagnostic);
			// ReadSystem stores these keys only after it reaches the metrics object, so any
			// earlier failure also ends here as timestamp_unavailable.
			if (diagnostic.TryGetValue("sample_timestamp_ms", out object timestamp) && timestamp is long &&
				diagnostic.TryGetValue("timestamp_status", out object timestampStatus) && (int)timestampStatus == 0) {
				long now = Stopwatch.GetTimestamp();
				if (!_lastTimestamp.HasValue || _lastTimestamp.Value != (long)timestamp) {
					_lastTimestamp = (long)timestamp; _timestampChangedAt = now;
				}
				// Converts Stopwatch ticks to milliseconds. At 10,000,000 ticks per second,
				// 35,000,000 ticks give 3500 ms, which exceeds 3000 and marks the sample stale. A
				// new or changed timestamp resets the start to now, giving 0.
				double elapsed = (now - _timestampChangedAt) * 1000.0 / Stopwatch.Frequency;
				diagnostic["timestamp_unchanged_ms"] = (long)elapsed;
				if (elapsed > 3000) { diagnostic["sample_status"] = "timestamp_stale"; return null; }
			} else { diagnostic["sample_status"] = "timestamp_unavailable"; return null; }
			return raw;
		}

		public void Dispose() {
			// The finally resets the fields and frees the library even if Terminate throws, so the
			// next Read starts a new session.
			try { if (_system != IntPtr.Zero && _terminate != null) _terminate(); }
			finally { _system = IntPtr.Zero; _terminate = null; _lastTimestamp = null; if (_library != null) _library.Dispose(); _library = null; }
		}

		internal static double? ReadSystem(IntPtr system, string device, System.Collections.Generic.Dictionary<string,object> diagnostic) {
			IntPtr gpus = IntPtr.Zero, matched = IntPtr.Zero, services = IntPtr.Zero, supports = IntPtr.Zero, metricsSet = IntPtr.Zero;
			try {
				int status = Method<GetObject>(system, 1)(system, out gpus);
				diagnostic["enumerate_status"] = status;
				if (status != 0 || gpus == IntPtr.Zero) return null;
				uint count = Method<GetSize>(gpus, 3)(gpus);
				if (count > 32) return null;
				int matches = 0;
				for (uint offset = 0; offset < count; offset++) {
					status = Method<At>(gpus, 11)(gpus, offset, out IntPtr gpu);
					if (status != 0 || gpu == IntPtr.Zero) continue;
					bool keep = false;
					try {
						status = Method<GetString>(gpu, 9)(gpu, out IntPtr text);
						if (status == 0 && AmdTemperatureWorker.PhysicalId(Marshal.PtrToStringAnsi(text)) == AmdTemperatureWorker.PhysicalId(device)) {
							matches++;
							// Only the first match keeps its reference; every other element,
							// matching or not, is released at once. If a second match appears,
							// matches becomes 2 and the kept reference is released in the outer
							// finally.
							if (matched == IntPtr.Zero) { matched = gpu; keep = true; }
						}
					} finally { if (!keep) Release(gpu); }
				}
				diagnostic["adapter_matches"] = matches;
				if (matches != 1) return null;
				status = Method<GetObject>(system, 9)(system, out services);
				diagnostic["services_status"] = status;
				if (status != 0 || services == IntPtr.Zero) return null;
				status = Method<GetGpuObject>(services, 21)(services, matched, out supports);
				diagnostic["support_query_status"] = status;
				if (status != 0 || supports == IntPtr.Zero) return null;
				status = Method<GetBool>(supports, 6)(supports, out byte supported);
				diagnostic["temperature_support_status"] = status;
				diagnostic["temperature_supported"] = supported != 0;
				if (status != 0 || supported == 0) return null;
				status = Method<GetGpuObject>(services, 18)(services, matched, out metricsSet);
				diagnostic["metrics_status"] = status;
				if (status != 0 || metricsSet == IntPtr.Zero) return null;
				diagnostic["timestamp_status"] = Method<GetTime>(metricsSet, 3)(metricsSet, out long timestamp);
				diagnostic["sample_timestamp_ms"] = timestamp;
				status = Method<GetDouble>(metricsSet, 7)(metricsSet, out double raw);
				diagnostic["temperature_status"] = status;
				// JSON has no literal for NaN or infinity, so such values are recorded as a marker
				// string. The raw double is still returned when the status is 0, and Probe applies
				// Valid.
				diagnostic["raw_temperature_c"] = double.IsNaN(raw) || double.IsInfinity(raw) ? "non_finite" : (object)raw;
				return status == 0 ? (double?)raw : null;
			} finally {
				// Releases run in reverse order of acquisition. Release ignores pointers that
				// stayed zero after an early return.
				Release(metricsSet);
				Release(supports);
				Release(services);
				Release(matched);
				Release(gpus);
			}
		}
	}
}
