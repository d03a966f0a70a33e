/*
 * Probes what this process may reach on Windows: the administrator role, the PawnIO service's
 * registry key, and whether the PawnIO device can be opened. Each answer is kept as a nullable
 * value. Detect gathers all three. ShouldRetryPawnIoDevice and HasSamePawnIoState judge detections
 * only by their PawnIO part, through DeviceStateSignature, so a caller can detect again and tell
 * whether anything changed. TryActivatePawnIoService uses one detection to decide whether starting
 * the service is worth trying, and ToProtocolObject turns a detection into a dictionary with
 * snake_case keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;

namespace Rendaren.SensorHelper
{
    /// <summary>
    /// What this process may reach: whether it is elevated, whether the PawnIO driver is installed
    /// and whether its device opens. A value is null where Windows could not be asked.
    /// </summary>
    internal sealed class AccessInfo
    {
        private const string PawnIoServiceName = "PawnIO";
        private const string PawnIoDevicePath = @"\\.\PawnIO";
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        /// <summary>
        /// The share value 3 is FILE_SHARE_READ | FILE_SHARE_WRITE. OpenExisting's 3 is the
        /// OPEN_EXISTING disposition, which makes CreateFile fail rather than create anything when
        /// the device is absent.
        /// </summary>
        private const uint ShareReadWrite = 3;
        private const uint OpenExisting = 3;

        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error in DetectDevice return
        /// CreateFile's own error code.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        internal AccessInfo(bool? isElevated, bool? pawnIoInstalled, bool? pawnIoDeviceAvailable, int? pawnIoDeviceWin32Error)
        {
            IsElevated = isElevated;
            PawnIoInstalled = pawnIoInstalled;
            PawnIoDeviceAvailable = pawnIoDeviceAvailable;
            PawnIoDeviceWin32Error = pawnIoDeviceWin32Error;
        }

        public bool? IsElevated { get; private set; }
        public bool? PawnIoInstalled { get; private set; }
        public bool? PawnIoDeviceAvailable { get; private set; }
        public int? PawnIoDeviceWin32Error { get; private set; }

        /// <summary>
        /// The PawnIO part of the state in one string, e.g. "installed=true;device=false;error=2";
        /// two detections with the same signature are the same PawnIO state.
        /// </summary>
        public string DeviceStateSignature
        {
            get
            {
                // The invariant culture keeps the number the same in every locale. A detection
                // with the driver installed, the device unknown and no error gives
                // "installed=true;device=unknown;error=none".
                return "installed=" + Text(PawnIoInstalled)
                    + ";device=" + Text(PawnIoDeviceAvailable)
                    + ";error=" + (PawnIoDeviceWin32Error.HasValue ? PawnIoDeviceWin32Error.Value.ToString(CultureInfo.InvariantCulture) : "none");
            }
        }

        public static AccessInfo Detect()
        {
            // Both values stay null when DetectDevice cannot call the API at all, so that case
            // reads as unknown rather than unavailable.
            bool? available = null;
            int? error = null;
            DetectDevice(ref available, ref error);
            return new AccessInfo(DetectElevation(), DetectPawnIoInstalled(), available, error);
        }

        /// <summary>
        /// Retrying helps only while the driver is installed and its device has not opened yet.
        /// </summary>
        public static bool ShouldRetryPawnIoDevice(AccessInfo access)
        {
            // For example, installed true with device null or false gives true, and installed null
            // gives false.
            return access != null && access.PawnIoInstalled == true && access.PawnIoDeviceAvailable != true;
        }

        public static bool HasSamePawnIoState(AccessInfo left, AccessInfo right)
        {
            if (left == null || right == null)
            {
                // Two missing detections count as the same state, while one missing detection
                // against a present one counts as a change.
                return left == null && right == null;
            }
            // The Win32 error is part of the signature, so a device that stays unavailable but
            // fails with a different error code counts as a change.
            return string.Equals(left.DeviceStateSignature, right.DeviceStateSignature, StringComparison.Ordinal);
        }

        /// <summary>
        /// Starts the PawnIO service and waits up to the timeout for it to run. It is attempted only
        /// when the driver is installed, its device is not available and this process is elevated;
        /// every outcome is reported as a status, never thrown.
        /// </summary>
        public static PawnIoServiceActivationResult TryActivatePawnIoService(AccessInfo access, int timeoutMilliseconds)
        {
            if (access == null || access.PawnIoInstalled != true)
            {
                return new PawnIoServiceActivationResult(false, "not_installed", null, 0);
            }
            if (access.PawnIoDeviceAvailable == true)
            {
                return new PawnIoServiceActivationResult(false, "not_required", null, 0);
            }
            if (access.IsElevated != true)
            {
                return new PawnIoServiceActivationResult(false, "not_elevated", null, 0);
            }

            // The three gates above report 0 ms. Every result from here on carries the elapsed
            // time of opening and waiting.
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                using (ServiceController service = new ServiceController(PawnIoServiceName))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        return new PawnIoServiceActivationResult(true, "already_running", null, stopwatch.ElapsedMilliseconds);
                    }
                    // A service that is already starting is not started again; only the wait below
                    // is done.
                    if (service.Status != ServiceControllerStatus.StartPending)
                    {
                        service.Start();
                    }
                    // A negative timeout is clamped, so -500 becomes a zero wait.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(Math.Max(0, timeoutMilliseconds)));
                    // This is reached only after WaitForStatus returned, meaning the service
                    // reached Running within the timeout.
                    return new PawnIoServiceActivationResult(true, "started", null, stopwatch.ElapsedMilliseconds);
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // The first argument is true in every result from here on and false in the three
                // gate results above.
                return new PawnIoServiceActivationResult(true, "timeout", null, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception exception)
            {
                // ServiceController often wraps the Win32Exception as an InnerException, so both
                // places are checked. Any other exception is reported by its type name, for
                // example "failed:InvalidOperationException", with no error code.
                Win32Exception win32 = (exception as Win32Exception) ?? (exception.InnerException as Win32Exception);
                return new PawnIoServiceActivationResult(
                    true,
                    win32 != null ? "start_failed" : "failed:" + exception.GetType().Name,
                    win32 == null ? (int?)null : win32.NativeErrorCode,
                    stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Null values stay null, so ProtocolWriter's serializer writes them as JSON null.
        /// </summary>
        public IDictionary<string, object> ToProtocolObject()
        {
            var access = new Dictionary<string, object>();
            access["is_elevated"] = IsElevated;
            access["pawnio_installed"] = PawnIoInstalled;
            access["pawnio_device_available"] = PawnIoDeviceAvailable;
            access["pawnio_device_win32_error"] = PawnIoDeviceWin32Error;
            access["pawnio_device_state"] = DeviceStateSignature;
            return access;
        }

        private static bool? DetectElevation()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    // The check reflects this process's token, so under UAC an administrator
                    // running unelevated gets false.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool? DetectPawnIoInstalled()
        {
            try
            {
                // The same service key that SensorRuntimeEvidence reports.
                using (var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var service = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + PawnIoServiceName, false))
                {
                    return service != null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void DetectDevice(ref bool? available, ref int? win32Error)
        {
            try
            {
                // The device is opened only to learn whether it opens, and closed at once.
                IntPtr handle = CreateFile(PawnIoDevicePath, GenericRead | GenericWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                // -1 is INVALID_HANDLE_VALUE. The last error is then, for example, 2 when no such
                // device exists.
                if (handle == new IntPtr(-1))
                {
                    available = false;
                    win32Error = Marshal.GetLastWin32Error();
                    return;
                }
                // On success win32Error stays null, so the signature shows "error=none".
                CloseHandle(handle);
                available = true;
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        private static string Text(bool? value)
        {
            return value.HasValue ? (value.Value ? "true" : "false") : "unknown";
        }
    }
}
