/*
 * Runs a sensor helper process in one of three modes, chosen by the command line. Main first sets
 * the shell app identity, UTF-8 console streams and global failure handlers. A lone
 * "--amd-temperature" or "--probe-direct" argument hands off to a one-shot worker, any other
 * argument exits with 64, and no arguments builds and runs a HelperRuntime. The runtime is
 * published in a lock-guarded static so the Ctrl+C handler can stop it, and so Main's finally
 * block and ProcessExit can dispose it. DirectSensorProbe waits for the PawnIO device, takes one
 * sample, writes a single result object and maps the outcome to an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Rendaren.SensorHelper
{
    internal static class Program
    {
        /// <summary>
        /// Guards _runtime, which the Ctrl+C handler reads while Main's finally block and the
        /// ProcessExit handler may both be clearing it.
        /// </summary>
        private static readonly object RuntimeLock = new object();
        /// <summary>
        /// Stays null until the HelperRuntime constructor has returned, so the handlers never see a
        /// partly built instance.
        /// </summary>
        private static HelperRuntime _runtime;
        internal const string DirectProbeArgument = "--probe-direct";
        internal const string ApplicationUserModelId = "LANMEVIA.RENDAREN";

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appUserModelId);

        /// <summary>
        /// Exit codes: each worker mode returns its own code, unknown arguments return 64, and any
        /// exception escaping startup or runtime.Run returns 1. The handlers are attached before
        /// dispatch, so failures in the worker modes are reported too.
        /// </summary>
        private static int Main(string[] args)
        {
            ConfigureWindowsAppIdentity();
            ConfigureConsole();
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            Console.CancelKeyPress += OnCancelKeyPress;

            try
            {
                // A mode matches only when it is the sole argument, compared case-sensitively. For
                // example, "--probe-direct -v" has a length of 2, so it falls through to the
                // unknown-mode branch.
                if (HasSingleArgument(args, "--amd-temperature"))
                {
                    return AmdTemperatureWorker.Run();
                }

                if (HasSingleArgument(args, DirectProbeArgument))
                {
                    return DirectSensorProbe.Run();
                }

                if (args != null && args.Length > 0)
                {
                    ProtocolWriter.WriteDiagnostic("Unknown command-line mode", null);
                    ProtocolWriter.TryWriteFatalError("invalid_arguments", "Unknown command-line mode.");
                    return 64;
                }

                // Stage diagnostics are enabled only for the runtime mode, and they are routed to
                // the protocol stream as progress and stage summaries.
                SensorDiagnostics.Enable(
                    ProtocolWriter.WriteProgress,
                    detail => ProtocolWriter.WriteDiagnosticObject("sensor_stage_summary", detail, null));
                SensorDiagnosticScope diagnostics = SensorDiagnostics.Begin("runtime.initialize");
                HelperRuntime runtime;
                try
                {
                    runtime = new HelperRuntime();
                    diagnostics.Complete();
                }
                catch (Exception exception)
                {
                    // Records the stage failure before rethrowing, so the outer catch can still
                    // write initialization_failed and return 1.
                    diagnostics.Fail(exception);
                    throw;
                }
                lock (RuntimeLock)
                {
                    _runtime = runtime;
                }
                return runtime.Run();
            }
            catch (Exception exception)
            {
                ProtocolWriter.WriteDiagnostic("Fatal startup error", exception);
                ProtocolWriter.TryWriteFatalError("initialization_failed", exception.Message);
                return 1;
            }
            finally
            {
                // Runs on success and on failure. Because DisposeRuntime swaps the field to null,
                // a later ProcessExit call finds nothing left to dispose.
                DisposeRuntime();
            }
        }

        private static bool HasSingleArgument(string[] args, string expected)
        {
            return args != null
                && args.Length == 1
                && string.Equals(args[0], expected, StringComparison.Ordinal);
        }

        private static void ConfigureWindowsAppIdentity()
        {
            // A missing shell32 library or a missing entry point is ignored so startup continues.
            // The returned status is discarded.
            try
            {
                SetCurrentProcessExplicitAppUserModelID(ApplicationUserModelId);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        private static void ConfigureConsole()
        {
            // Passing false omits the byte order mark, so the output does not begin with extra
            // bytes ahead of the first protocol message. AutoFlush pushes each write to the
            // reading process immediately.
            UTF8Encoding utf8 = new UTF8Encoding(false);
            Console.SetIn(new StreamReader(Console.OpenStandardInput(), utf8, true, 4096));
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8, 4096) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8, 4096) { AutoFlush = true });
        }

        /// <summary>
        /// Setting Cancel keeps the process alive so the runtime can stop on its own terms instead
        /// of being killed by Ctrl+C.
        /// </summary>
        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs eventArgs)
        {
            eventArgs.Cancel = true;
            HelperRuntime runtime;
            lock (RuntimeLock)
            {
                // The reference is copied under the lock and used outside it, so RequestStop never
                // runs while RuntimeLock is held.
                runtime = _runtime;
            }
            if (runtime != null)
            {
                runtime.RequestStop();
            }

            try
            {
                // Closes the input reader after the stop request, so later reads from standard
                // input no longer wait for input.
                Console.In.Close();
            }
            catch (Exception exception)
            {
                ProtocolWriter.WriteDiagnostic("Could not close standard input after cancellation", exception);
            }
        }

        private static void OnProcessExit(object sender, EventArgs eventArgs)
        {
            DisposeRuntime();
        }

        /// <summary>
        /// Only reports the failure and does not keep the process from terminating. A thrown value
        /// that is not an Exception is reported without details.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            Exception exception = eventArgs.ExceptionObject as Exception;
            if (exception != null)
            {
                ProtocolWriter.WriteDiagnostic("Unhandled exception", exception);
            }
            else
            {
                ProtocolWriter.WriteDiagnostic("Unhandled non-Exception failure", null);
            }
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs eventArgs)
        {
            ProtocolWriter.WriteDiagnostic("Unobserved task exception", eventArgs == null ? null : eventArgs.Exception);
            if (eventArgs != null)
            {
                // Marks the exception as observed, so the runtime's unobserved-task policy does
                // not escalate it after it has been reported.
                eventArgs.SetObserved();
            }
        }

        /// <summary>
        /// The swap to null under the lock lets only one caller obtain the instance, so Dispose
        /// runs at most once and runs outside the lock.
        /// </summary>
        private static void DisposeRuntime()
        {
            HelperRuntime runtime;
            lock (RuntimeLock)
            {
                runtime = _runtime;
                _runtime = null;
            }
            if (runtime != null)
            {
                runtime.Dispose();
            }
        }
    }

    internal static class DirectSensorProbe
    {
        /// <summary>
        /// These distinct codes let the caller tell the outcomes apart. WriteResult can turn a
        /// success into 10 when the result cannot be written.
        /// </summary>
        public const int SuccessExitCode = 0;
        public const int InitializationFailedExitCode = 10;
        public const int InvalidChannelExitCode = 11;
        public const int BackendMismatchExitCode = 12;
        public const int PawnIoUnavailableExitCode = 13;
        public const int TemperatureUnavailableExitCode = 14;

        /// <summary>
        /// Compared by exact ordinal match. Any other version returns 12 before PawnIO availability
        /// is even checked.
        /// </summary>
        private const string ExpectedBackendVersion = "0.9.6.0";
        /// <summary>
        /// Allows up to 40 detections in total, including the first one, with 39 sleeps of 250 ms
        /// in between, which adds up to about 9.75 s on top of the 1.5 s activation timeout.
        /// </summary>
        private const int PawnIoDeviceReadyAttempts = 40;
        private const int PawnIoDeviceReadyDelayMilliseconds = 250;
        private const int PawnIoServiceActivationTimeoutMilliseconds = 1500;

        public static int Run()
        {
            // Called outside the try block, so an exception thrown during detection reaches Main's
            // catch and produces exit code 1 rather than 10.
            AccessInfo access = WaitForPawnIoDevice();

            try
            {
                using (HardwareMonitorService monitor = new HardwareMonitorService())
                {
                    if (!string.Equals(monitor.BackendVersion, ExpectedBackendVersion, StringComparison.Ordinal))
                    {
                        return WriteResult(BackendMismatchExitCode, "backend_mismatch", monitor.BackendVersion, access, 0);
                    }

                    // A comparison against true is used because the value can be null, and null
                    // counts as unavailable.
                    if (access.PawnIoDeviceAvailable != true)
                    {
                        return WriteResult(PawnIoUnavailableExitCode, "pawnio_device_unavailable", monitor.BackendVersion, access, 0);
                    }

                    HardwareSampleResult sample = monitor.SampleWithDiagnostics();
                    IList<SensorReading> readings = sample.Readings;
                    int temperatureCount = 0;
                    int cpuTemperatureCount = 0;
                    // Temperature sensors are recognised by their type name, while CPU usability
                    // is judged separately. For example, five temperature readings of which two
                    // are in-range CPU readings give counts of 5 and 2, and the result is "ready".
                    foreach (SensorReading reading in readings)
                    {
                        if (string.Equals(reading.SensorType, LibreHardwareMonitor.Hardware.SensorType.Temperature.ToString(), StringComparison.Ordinal))
                        {
                            temperatureCount++;
                            if (IsUsableCpuTemperature(reading))
                            {
                                cpuTemperatureCount++;
                            }
                        }
                    }

                    // In this case only the overall temperature count is reported. The CPU fields
                    // fall back to their defaults of 0.
                    if (temperatureCount == 0)
                    {
                        return WriteResult(
                            TemperatureUnavailableExitCode,
                            "temperature_unavailable",
                            monitor.BackendVersion,
                            access,
                            0);
                    }

                    if (cpuTemperatureCount == 0)
                    {
                        return WriteResult(
                            TemperatureUnavailableExitCode,
                            "cpu_temperature_unavailable",
                            monitor.BackendVersion,
                            access,
                            temperatureCount,
                            0,
                            sample.Diagnostics.CpuTemperatureSensorCount,
                            sample.Diagnostics.CpuTemperatureValueValidCount);
                    }

                    return WriteResult(SuccessExitCode, "ready", monitor.BackendVersion, access, temperatureCount, cpuTemperatureCount, sample.Diagnostics.CpuTemperatureSensorCount, sample.Diagnostics.CpuTemperatureValueValidCount);
                }
            }
            catch (Exception exception)
            {
                // The backend version is reported as "unknown" because the monitor may have failed
                // before it existed.
                return WriteResult(InitializationFailedExitCode, "initialization_failed:" + SanitizeDetail(exception), "unknown", access, 0);
            }
        }

        /// <summary>
        /// A reading is usable when its value lies between -30 and 150 inclusive and its hardware
        /// type contains "Cpu" in any case. Names containing both "distance" and "tjmax" are
        /// rejected, so "Core #1 Distance to TjMax" fails while "Core Max" passes. Any name
        /// containing "graphics" or "gt cores" is also rejected.
        /// </summary>
        private static bool IsUsableCpuTemperature(SensorReading reading)
        {
            const float MinimumCelsius = -30f;
            const float MaximumCelsius = 150f;
            if (reading == null
                || reading.Value < MinimumCelsius
                || reading.Value > MaximumCelsius
                || (reading.HardwareType ?? string.Empty).IndexOf("Cpu", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            string name = reading.Name ?? string.Empty;
            return (name.IndexOf("distance", StringComparison.OrdinalIgnoreCase) < 0
                || name.IndexOf("tjmax", StringComparison.OrdinalIgnoreCase) < 0)
                && name.IndexOf("graphics", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("gt cores", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Detects once, then tries to activate the service with a 1.5 s timeout, and detects again
        /// only if activation was attempted. The loop starts at 1 because that detection already
        /// counts as the first attempt, and it ends early once ShouldRetryPawnIoDevice returns
        /// false.
        /// </summary>
        private static AccessInfo WaitForPawnIoDevice()
        {
            AccessInfo access = AccessInfo.Detect();
            PawnIoServiceActivationResult activation = AccessInfo.TryActivatePawnIoService(
                access,
                PawnIoServiceActivationTimeoutMilliseconds);
            if (activation.Attempted)
            {
                access = AccessInfo.Detect();
            }

            for (int attempt = 1; attempt < PawnIoDeviceReadyAttempts
                && AccessInfo.ShouldRetryPawnIoDevice(access);
                attempt++)
            {
                Thread.Sleep(PawnIoDeviceReadyDelayMilliseconds);
                access = AccessInfo.Detect();
            }
            return access;
        }

        /// <summary>
        /// Builds one result object for ProtocolWriter. A null access is written as a null value. A
        /// failed write only changes the exit code when the probe succeeded, so a missing "ready"
        /// message never yields 0, and failure codes pass through unchanged.
        /// </summary>
        private static int WriteResult(int exitCode, string status, string backendVersion, AccessInfo access, int temperatureCount, int cpuTemperatureCount = 0, int cpuTemperatureSensorCount = 0, int cpuTemperatureValueValidCount = 0)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["type"] = "direct_probe";
            result["status"] = status;
            result["backend"] = "LibreHardwareMonitor";
            result["backend_version"] = backendVersion;
            result["temperature_count"] = temperatureCount;
            result["cpu_temperature_count"] = cpuTemperatureCount;
            result["cpu_temperature_sensor_count"] = cpuTemperatureSensorCount;
            result["cpu_temperature_value_valid_count"] = cpuTemperatureValueValidCount;
            result["access"] = access == null ? null : access.ToProtocolObject();

            if (!ProtocolWriter.Write(result) && exitCode == SuccessExitCode)
            {
                return InitializationFailedExitCode;
            }
            return exitCode;
        }

        /// <summary>
        /// Produces "TypeName:Message" on a single line, capped at 512 characters. For example, an
        /// IOException with the message "a\r\nb" becomes "IOException:a  b". An empty message
        /// yields "unknown" even though the type is known.
        /// </summary>
        private static string SanitizeDetail(Exception exception)
        {
            if (exception == null || string.IsNullOrEmpty(exception.Message))
            {
                return "unknown";
            }
            string detail = exception.GetType().Name + ":" + exception.Message;
            detail = detail.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (detail.Length > 512) detail = detail.Substring(0, 512);
            return detail;
        }
    }
}
