/*
 * Serves temperature requests over standard input and output, one JSON object per line. Run reads
 * a line, checks device_id and request_id, and optionally starts a watchdog on parent_pid. It
 * filters the fixed list of ADL, ADLX and WDDM readers by the requested providers and lets Probe
 * try them in that order until one yields a value that passes Valid. An "attempt" line goes out
 * before each reader, and the result with registry driver details follows as one more line. The
 * readers live for the whole loop and are disposed when input ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Rendaren.SensorHelper {
	static class AmdTemperatureWorker {
		internal const string Revision = "amd-temperature-1";

		internal static string PhysicalId(string value) {
			string id = (value ?? "").Trim().ToUpperInvariant();
			// SetupAPI reports long device paths. The identity required for matching is the PCI
			// portion, without the device path prefix and interface class suffix.
			if (id.StartsWith(@"\\?\", StringComparison.Ordinal)) id = id.Substring(4);
			id = Regex.Replace(id, @"[#_\\]\{[0-9A-F-]+\}$", "");
			id = id.Replace('#', '_').Replace('\\', '_');
			// Example: \\?\pci#ven_1002&dev_1234#4&ab&0&0008#{12-ab} is uppercased, loses the \\?\
			// prefix and the #{12-AB} suffix, and has # turned into _, giving
			// PCI_VEN_1002&DEV_1234_4&AB&0&0008. An instance path with backslashes maps to the
			// same string. Null, overlong or non-matching input yields "".
			return id.Length <= 512 &&
				Regex.IsMatch(id, @"^PCI_VEN_1002&DEV_[0-9A-F]{4}(?:&(?:SUBSYS_[0-9A-F]{8}|REV_[0-9A-F]{2}|CC_[0-9A-F]{4,6}))*_[0-9A-Z]+&[0-9A-Z&]+$")
				? id : "";
		}
		/// <summary>
		/// Accepts (0, 150]. Zero, negatives, values above 150, NaN and infinities all count as no
		/// reading.
		/// </summary>
		internal static bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0 && value <= 150; }

		// Every request line carries its own PCI identity, so the readers can be kept alive
		// across requests.
		internal static int Run() {
			JavaScriptSerializer json = new JavaScriptSerializer();
			json.MaxJsonLength = 65536;
			bool orphanWatch = false;
			// Array order is the order of attempts; a providers list can remove readers but cannot
			// reorder them.
			IAmdTemperatureReader[] readers = {
				new AdlTemperatureReader(), new AdlxTemperatureReader(),
				new WddmTemperatureReader()
			};
			try {
				string line;
				while ((line = ReadLine()) != null) {
					Dictionary<string,object> response;
					try {
						Dictionary<string,object> request = json.DeserializeObject(line) as Dictionary<string,object>;
						object value;
						string device = request != null && request.TryGetValue("device_id", out value) ? value as string : null;
						string id = request != null && request.TryGetValue("request_id", out value) ? value as string : null;
						// Any invalid field throws, and the catch below turns it into a
						// request_error response, so one bad line does not end the loop.
						if (PhysicalId(device).Length == 0 || id == null || id.Length > 32768) throw new ArgumentException("invalid_target");
						// The parent watchdog is started once, from the first request that names it.
						if (!orphanWatch && request.TryGetValue("parent_pid", out value) && value is int) {
							int parent = (int)value;
							new System.Threading.Thread(delegate() {
								// Exit as soon as the parent process is gone.
								try { using (Process owner = Process.GetProcessById(parent)) owner.WaitForExit(); }
								catch (ArgumentException) { }
								catch (InvalidOperationException) { }
								// Also reached at once when no process has that id. Either way,
								// the whole helper exits when the parent is gone.
								Environment.Exit(0);
							}){ IsBackground = true }.Start();
							orphanWatch = true;
						}
						List<IAmdTemperatureReader> selected = new List<IAmdTemperatureReader>();
						// A missing or non-array providers value selects every reader. An empty
						// array selects none, and Probe then reports unavailable with no attempts.
						object[] providers = request.TryGetValue("providers", out value) ? value as object[] : null;
						foreach (IAmdTemperatureReader reader in readers) if (providers == null || Array.IndexOf(providers, reader.Source) >= 0) selected.Add(reader);
						response = Probe(device, id, selected.ToArray(), delegate(string source) {
							// Flushed before the reader runs, so the consumer learns which source
							// is in progress even if that read never returns.
							Console.Out.WriteLine(json.Serialize(new Dictionary<string,object>{{"type","attempt"},{"revision",Revision},{"request_id",id},{"source",source}}));
							Console.Out.Flush();
						});
						response["driver"] = DriverInfo(device);
					} catch (Exception error) {
						response = new Dictionary<string,object>();
						response["revision"] = Revision; response["status"] = "request_error"; response["error_type"] = error.GetType().Name;
					}
					Console.Out.WriteLine(json.Serialize(response));
					Console.Out.Flush();
				}
				return 0;
			} finally { foreach (IAmdTemperatureReader reader in readers) (reader as IDisposable)?.Dispose(); }
		}

		static string ReadLine() {
			StringBuilder text = new StringBuilder();
			// Up to 65,537 characters are read per line. A line with no newline by then ends input
			// like end of stream, and so does a final line without a newline. Carriage returns are
			// dropped wherever they appear.
			for (int i = 0; i <= 65536; i++) {
				int value = Console.In.Read();
				if (value < 0) return null;
				if (value == 10) return text.ToString();
				if (value != 13) text.Append((char)value);
			}
			return null;
		}
		static object DriverInfo(string device) {
			Dictionary<string,object> info = new Dictionary<string,object>();
			try {
				// The Enum key is the instance path, so a device path loses its prefix and interface class.
				string instance = Regex.Replace(device.Trim(), @"^\\\\\?\\|[#_\\]\{[0-9A-Fa-f-]+\}$", "").Replace('#', '\\');
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance)) {
					string driver = key == null ? null : key.GetValue("Driver") as string;
					// Unknown Windows driver values can deliberately name "..\" above the display
					// class. Use only the advertised display class instance; never path-concatenate
					// hardware input.
					if (driver == null || !Regex.IsMatch(driver, @"^\{4[dD]36[eE]968-[eE]325-11[cC][eE]-[bB][fF][cC]1-08002[bB][eE]10318\}\\[0-9]{4}$")) return info;
					using (Microsoft.Win32.RegistryKey sub = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driver)) {
						if (sub == null) return info;
						foreach (string name in new[] { "DriverVersion", "DriverDate", "ProviderName", "InfPath" }) info[name] = sub.GetValue(name) as string;
					}
				}
			} catch (Exception error) { info["error_type"] = error.GetType().Name; }
			return info;
		}

		internal static Dictionary<string,object> Probe(string device, string id, IAmdTemperatureReader[] readers, Action<string> beforeRead = null) {
			Stopwatch total = Stopwatch.StartNew();
			Dictionary<string,object> result = new Dictionary<string,object>();
			List<object> attempts = new List<object>();
			result["revision"] = Revision; result["request_id"] = id; result["device_id"] = device;
			result["status"] = "unavailable"; result["attempts"] = attempts;
			if (PhysicalId(device).Length == 0) { result["status"] = "invalid_target"; return result; }
			foreach (IAmdTemperatureReader reader in readers) {
				if (beforeRead != null) beforeRead(reader.Source);
				Dictionary<string,object> item = new Dictionary<string,object>();
				item["source"] = reader.Source;
				Stopwatch clock = Stopwatch.StartNew();
				double? value = null;
				// Each reader writes into its own dictionary. An exception is recorded as
				// error_type, so the next reader is still tried.
				try { value = reader.Read(device, item); }
				catch (Exception error) { item["error_type"] = error.GetType().Name; }
				item["elapsed_ms"] = clock.ElapsedMilliseconds;
				item["valid"] = value.HasValue && Valid(value.Value);
				attempts.Add(item);
				if (value.HasValue && Valid(value.Value)) {
					result["temperature_c"] = value.Value; result["source"] = reader.Source; result["status"] = "ok";
					break;
				}
			}
			result["elapsed_ms"] = total.ElapsedMilliseconds;
			return result;
		}
	}
}
