/*
 * Reads one AMD GPU temperature through the ADL runtime in a single pass. Each Read loads
 * atiadlxx.dll, resolves five exports, creates a context and enumerates adapters. It then picks
 * the one adapter whose PNP string normalizes to the requested device's PhysicalId, queries its
 * log data and returns the first supported, valid value from channel 8 or 28. Every step writes
 * its status into the diagnostic dictionary and returns null at the first failure, and the context
 * and library are released before Read returns, so nothing carries over between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Rendaren.SensorHelper {
	sealed class AdlTemperatureReader : IAmdTemperatureReader {
		public string Source { get { return "amd_adl"; } }

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr Allocate(int size);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Create(Allocate allocate, int connected, ref IntPtr context);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Destroy(IntPtr context);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Count(IntPtr context, out int count);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Adapters(IntPtr context, IntPtr buffer, int size);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Query(IntPtr context, int adapter, ref LogOutput output);

		/// <summary>
		/// Marshaled size is 1572 bytes: nine 4-byte ints plus six 256-byte ANSI strings. The
		/// per-adapter stride used in Read depends on that size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		struct Adapter {
			public int Size, Index;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Udid;
			public int Bus, Device, Function, Vendor;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Name;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Display;
			public int Present, Exist;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DriverPath;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DriverPathExt;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Pnp;
			public int OsIndex;
		}
		[StructLayout(LayoutKind.Sequential)]
		struct Sensor { public int Supported, Value; }
		[StructLayout(LayoutKind.Sequential)]
		struct LogOutput {
			public int Size;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public Sensor[] Sensors;
		}

		public double? Read(string device, Dictionary<string,object> diagnostic) {
			using (SystemGpuLibrary library = new SystemGpuLibrary("atiadlxx.dll", diagnostic)) {
				Create create = library.Function<Create>("ADL2_Main_Control_Create");
				Destroy destroy = library.Function<Destroy>("ADL2_Main_Control_Destroy");
				Count count = library.Function<Count>("ADL2_Adapter_NumberOfAdapters_Get");
				Adapters adapters = library.Function<Adapters>("ADL2_Adapter_AdapterInfo_Get");
				Query query = library.Function<Query>("ADL2_New_QueryPMLogData_Get");
				// A missing export ends the read here. This includes the case where the DLL is not
				// installed and Function returns null for every name.
				if (create == null || destroy == null || count == null || adapters == null || query == null) {
					diagnostic["status"] = "entrypoint_unavailable"; return null;
				}
				IntPtr context = IntPtr.Zero;
				Allocate allocate = Marshal.AllocHGlobal;
				try {
					int status = create(allocate, 1, ref context);
					diagnostic["initialize_status"] = status;
					if (status != 0 || context == IntPtr.Zero) return null;
					status = count(context, out int total);
					diagnostic["enumerate_status"] = status;
					// The 1..64 bound limits the buffer allocated next; for two adapters it is 2 ×
					// 1572 = 3144 bytes, and entry i starts at byte size × i.
					if (status != 0 || total < 1 || total > 64) return null;
					int size = Marshal.SizeOf(typeof(Adapter));
					IntPtr buffer = Marshal.AllocHGlobal(size * total);
					try {
						status = adapters(context, buffer, size * total);
						diagnostic["adapters_status"] = status;
						if (status != 0) return null;
						int matches = 0, selected = -1;
						for (int i = 0; i < total; i++) {
							Adapter value = (Adapter)Marshal.PtrToStructure(IntPtr.Add(buffer, size * i), typeof(Adapter));
							// selected holds the last matching ADL index, and the check below
							// discards it unless exactly one entry matched. Through Probe the
							// device id is never empty, so adapters whose PNP normalizes to ""
							// cannot match.
							if (AmdTemperatureWorker.PhysicalId(value.Pnp) == AmdTemperatureWorker.PhysicalId(device)) { matches++; selected = value.Index; }
						}
						diagnostic["adapter_matches"] = matches;
						if (matches != 1) return null;
						// Size tells ADL how large the caller's structure is. The array must be
						// allocated at its full 256 length for by-value marshaling.
						LogOutput output = new LogOutput { Size = Marshal.SizeOf(typeof(LogOutput)), Sensors = new Sensor[256] };
						status = query(context, selected, ref output);
						diagnostic["query_status"] = status;
						// Channel 8 is preferred; channel 28 is the fallback.
						if (status != 0 || output.Sensors == null) return null;
						// Channels 9 and 27 are only recorded for diagnostics; only 8 and 28 can
						// be returned.
						foreach (int channel in new[] { 8, 28, 9, 27 }) {
							diagnostic["channel_" + channel + "_supported"] = output.Sensors[channel].Supported;
							diagnostic["channel_" + channel + "_raw"] = output.Sensors[channel].Value;
						}
						// The order makes channel 8 win when both are usable. A supported but
						// out-of-range reading falls through to 28, and null follows if neither
						// passes Valid.
						foreach (int channel in new[] { 8, 28 }) if (output.Sensors[channel].Supported != 0 && AmdTemperatureWorker.Valid(output.Sensors[channel].Value)) {
							diagnostic["selected_channel"] = channel;
							return output.Sensors[channel].Value;
						}
						return null;
					} finally { Marshal.FreeHGlobal(buffer); }
				} finally {
					// This finally runs before the using block disposes the library, so Destroy is
					// called while the DLL is still loaded.
					if (context != IntPtr.Zero) destroy(context);
					// Keep the delegate alive until ADL has used it for any synchronous callbacks.
					GC.KeepAlive(allocate);
				}
			}
		}
	}
}
