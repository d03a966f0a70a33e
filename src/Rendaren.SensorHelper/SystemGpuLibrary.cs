/*
 * Loads a GPU runtime DLL only by its full path in the Windows System directory and hands out
 * typed delegates for its exports. The constructor records the runtime name, load_status or
 * runtime_version, and load_error in the caller's dictionary. When the file is missing or loading
 * fails, the handle stays zero and Function returns null for every name. Dispose frees the module
 * once and zeroes the handle, so repeat calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Rendaren.SensorHelper {
	sealed class SystemGpuLibrary : IDisposable {
		IntPtr _module;
		[DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
		[DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
		static extern IntPtr GetProcAddress(IntPtr module, string name);
		[DllImport("kernel32.dll")] static extern bool FreeLibrary(IntPtr module);

		internal SystemGpuLibrary(string name, Dictionary<string,object> diagnostic) {
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), name);
			diagnostic["runtime"] = name;
			if (!File.Exists(path)) { diagnostic["load_status"] = "not_installed"; return; }
			diagnostic["runtime_version"] = FileVersionInfo.GetVersionInfo(path).FileVersion;
			const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x0800;
			// The flag limits the search for the DLL's own dependencies to System32.
			_module = LoadLibraryEx(path, IntPtr.Zero, LOAD_LIBRARY_SEARCH_SYSTEM32);
			diagnostic["load_error"] = _module == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
		}
		internal T Function<T>(string name) where T : class {
			IntPtr procedure = _module == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(_module, name);
			return procedure == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(procedure, typeof(T)) as T;
		}
		public void Dispose() { if (_module != IntPtr.Zero) FreeLibrary(_module); _module = IntPtr.Zero; }
	}
}
