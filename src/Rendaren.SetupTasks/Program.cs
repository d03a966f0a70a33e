/*
 * Turns setup command-line arguments into a validated TaskRequest, checks for 64-bit Windows and
 * an administrator token, then runs a TaskManager built from the supplied backend and policy
 * factories. Main opens a per-run temp log for diagnostics, and Run collects the result message
 * into a StringWriter instead of the console. FormatConsoleOutput then shrinks any failure to
 * distinct HRESULT codes plus the log path. Any exception in Run becomes exit code 1, and
 * exceptions thrown while logging are swallowed, so a failing log cannot change the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace Rendaren.SetupTasks
{
    public sealed class TaskRequest
    {
        public String Action;
        public String Executable;
        public String InstallRoot;
        public Int32 InstallerSessionId;
        /// <summary>
        /// Stays empty when the option is absent; otherwise ParseArguments accepts only an
        /// uppercase braced GUID.
        /// </summary>
        public String RuntimeGeneration = "";
        public Boolean AllowCompatiblePriorDirectTaskCleanup;
    }
    public sealed class TaskResult
    {
        public Int32 ExitCode;
        public String Message;
        /// <summary>
        /// A null message is turned into an empty string, so Run can test Message.Length without a
        /// null check.
        /// </summary>
        public TaskResult(Int32 exitCode, String message) { ExitCode = exitCode; Message = message ?? ""; }
    }
    public sealed class TaskIdentity { public String Sid, Account; }
    public sealed class TaskActionSpec { public String Path, Arguments, WorkingDirectory, Description; }
    public sealed class TaskRecord
    {
        public String Name, Xml, Sddl;
        public Exception SecurityReadError;
        public Boolean Enabled, DefinitionEnabled;
        public Int32 State, LogonType, RunLevel;
        public String Description;
        public String PrincipalUserId;
        public Int32 ActionType, ActionCount, TriggerCount;
        public String Path, Arguments, WorkingDirectory;
        public Boolean AllowDemandStart, StartWhenAvailable, DisallowStartIfOnBatteries, StopIfGoingOnBatteries;
        public String ExecutionTimeLimit;
        public Int32 MultipleInstances;
    }
    public sealed class TaskSecurityException : InvalidOperationException
    {
        public TaskSecurityException(String message) : base(message) { }
    }
    public sealed class TaskRegistrationApiException : InvalidOperationException
    {
        public TaskRegistrationApiException(Exception inner) : base("Windows task registration API failed.", inner) { }
    }
    public static class Program
    {
        public static TaskRequest ParseArguments(String[] args)
        {
            var values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            Boolean allowCompatibleCleanup = false;
            foreach (String arg in args)
            {
                // Every argument is checked before any parsing, so one null, NUL-containing or
                // over-32768-character argument rejects the whole command line.
                if (arg == null || arg.IndexOf('\0') >= 0 || arg.Length > 32768)
                    throw new ArgumentException("Invalid RENDAREN setup argument.");
            }
            for (Int32 i = 0; i < args.Length; i++)
            {
                String name = args[i];
                // This flag takes no value and may appear at most once, in any letter case.
                if (String.Equals(name, "-AllowCompatiblePriorDirectTaskCleanup", StringComparison.OrdinalIgnoreCase))
                {
                    if (allowCompatibleCleanup) throw new ArgumentException("Duplicate compatibility flag.");
                    allowCompatibleCleanup = true;
                    continue;
                }
                // Names match case-insensitively here and in the dictionary, so "-Action" after
                // "-action" counts as a duplicate.
                switch (name.ToLowerInvariant())
                {
                    case "-action": case "-executable": case "-installroot": case "-installersessionid": case "-runtimegeneration":
                        // The ++i moves to the value slot, so a valued option given as the last
                        // argument throws. The next argument is taken verbatim even if it looks
                        // like another option.
                        if (values.ContainsKey(name) || ++i == args.Length)
                            throw new ArgumentException("Missing or duplicate RENDAREN setup argument: " + name);
                        values.Add(name, args[i]); break;
                    default: throw new ArgumentException("Unknown RENDAREN setup argument: " + name);
                }
            }
            // -runtimegeneration is the only valued option that may be left out.
            foreach (String name in new[] { "-action", "-executable", "-installroot", "-installersessionid" })
                if (!values.ContainsKey(name) || String.IsNullOrWhiteSpace(values[name]))
                    throw new ArgumentException("Required RENDAREN setup argument: " + name);
            String action = values["-action"];
            // Unlike option names, action values are compared case-sensitively, so "install" is
            // rejected.
            if (action != "Install" && action != "InstallOptional" && action != "Repair" && action != "Uninstall" && action != "Discover" && action != "RemoveRetired")
                throw new ArgumentException("Unsupported RENDAREN setup action.");
            Int32 sessionId;
            // NumberStyles.None allows digits only: "-1", " 5" and values above Int32.MaxValue all
            // fail.
            if (!Int32.TryParse(values["-installersessionid"], NumberStyles.None, CultureInfo.InvariantCulture, out sessionId)) throw new ArgumentException("Invalid installer session identifier.");
            if (allowCompatibleCleanup && action != "Uninstall") throw new ArgumentException("Compatibility cleanup is limited to Uninstall.");
            String runtimeGeneration;
            if (!values.TryGetValue("-runtimegeneration", out runtimeGeneration)) runtimeGeneration = "";
            if (runtimeGeneration.Length != 0)
            {
                Guid parsed;
                // The round-trip compare enforces the exact uppercase form. "{0a...}" parses, but
                // ToString("B").ToUpperInvariant() yields "{0A...}", which does not match
                // ordinally, so it is rejected.
                if (!Guid.TryParseExact(runtimeGeneration, "B", out parsed) || !String.Equals(parsed.ToString("B").ToUpperInvariant(), runtimeGeneration, StringComparison.Ordinal))
                    throw new ArgumentException("Invalid RENDAREN runtime generation.");
            }
            return new TaskRequest { Action = action, Executable = values["-executable"], InstallRoot = values["-installroot"], InstallerSessionId = sessionId, RuntimeGeneration = runtimeGeneration, AllowCompatiblePriorDirectTaskCleanup = allowCompatibleCleanup };
        }
        public static Int32 Run(
            String[] args,
            Action requirePlatform,
            Func<ITaskBackend> backendFactory,
            Func<ITaskPolicy> policyFactory,
            TextWriter output,
            Action<String> diagnostic)
        {
            // Wraps the caller's callback so a null or throwing diagnostic sink never interrupts
            // setup.
            Action<String> diag = message => { try { if (diagnostic != null) diagnostic(message); } catch { } };
            try
            {
                TaskRequest request = ParseArguments(args);
                // Arguments are parsed before the platform and elevation check, so malformed input
                // is reported first.
                requirePlatform();
                diag("Action=" + request.Action + "; Executable=" + request.Executable + "; InstallRoot=" + request.InstallRoot + "; Session=" + request.InstallerSessionId);
                // The backend is disposed when Execute returns and also when it throws, before the
                // catch below builds the failure text.
                using (ITaskBackend backend = backendFactory())
                {
                    TaskResult result = new TaskManager(backend, policyFactory(), diag).Execute(request);
                    diag("Result=" + result.ExitCode + "; " + result.Message);
                    if (result.Message.Length != 0) output.Write(result.Message);
                    return result.ExitCode;
                }
            }
            catch (Exception ex)
            {
                diag(ex.ToString());
                // The HRESULT is written as eight hex digits after "0x", the pattern that
                // FormatConsoleOutput later pulls out.
                output.Write("RENDAREN launch-task setup failed. " + ex.Message + " (HRESULT 0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) + ").");
                return 1;
            }
        }
        private static void RequirePlatform()
        {
            // Requires both the NT platform and a 64-bit process; a 32-bit process on 64-bit
            // Windows is refused too.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || !Environment.Is64BitProcess)
                throw new PlatformNotSupportedException("RENDAREN task setup requires Windows x64.");
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("RENDAREN task setup requires the elevated installer token.");
        }
        public static String FormatConsoleOutput(Int32 exitCode, String message, String logPath)
        {
            // On success the message passes through unchanged.
            if (exitCode == 0) return message;
            if (String.IsNullOrEmpty(logPath))
                return (message.Length > 400 ? message.Substring(0, 400) + "..." : message) + " Diagnostic log unavailable.";
            var hresults = new List<String>();
            // Collects at most six distinct codes, normalised to uppercase hex. For example,
            // "0x8007000e" and a later "0x8007000E" give the single entry "0x8007000E". A capital
            // "0X" prefix does not match the pattern.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(message, "0x[0-9a-fA-F]{8}"))
            {
                String value = "0x" + match.Value.Substring(2).ToUpperInvariant();
                if (!hresults.Contains(value) && hresults.Count < 6) hresults.Add(value);
            }
            // The detailed message is dropped from the console here; it survives only through the
            // codes and the log referenced by path.
            return "RENDAREN task setup failed" + (hresults.Count == 0 ? "." : " (" + String.Join(", ", hresults.ToArray()) + ").") + " Full diagnostic log: " + logPath;
        }
        [STAThread]
        public static Int32 Main(String[] args)
        {
            // Separate object for the API log; console capture remains untouched.
            StreamWriter log = null; String path = null;
            try
            {
                // The random "N"-format GUID makes the name unique, and CreateNew refuses an
                // existing file. If anything fails, path and log stay null, so diagnostics become
                // no-ops and the console reports the log as unavailable.
                path = Path.Combine(Path.GetTempPath(), "RENDAREN-setup-launch-" + Guid.NewGuid().ToString("N") + ".log");
                log = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch { path = null; }
            // Each entry is prefixed with a round-trip ("o") local timestamp, and write failures
            // are ignored.
            Action<String> diagnostic = message => { try { if (log != null) log.WriteLine(System.DateTime.Now.ToString("o") + " " + message); } catch { } };
            diagnostic("Component=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + "; OS=" + Environment.OSVersion + "; CLR=" + Environment.Version);
            var output = new StringWriter(CultureInfo.InvariantCulture);
            // Output is buffered in a StringWriter so only the text from FormatConsoleOutput
            // reaches the console.
            Int32 result = Run(args, RequirePlatform, () => new WindowsTaskBackend(), () => new TaskSecurity(), output, diagnostic);
            Console.Out.Write(FormatConsoleOutput(result, output.ToString(), path));
            // The log is closed only after the console line is written, and the exit code comes
            // from Run.
            try { if (log != null) log.Dispose(); } catch { }
            return result;
        }
    }
}
