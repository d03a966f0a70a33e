using System;
using System.Collections.Generic;
using Rendaren.SetupTasks;

namespace Rendaren.SetupTasks.Tests
{
    /// <summary>
    /// Keeps registered tasks as Task Scheduler XML and records every mutating call.
    /// </summary>
    internal sealed class RecordingBackend : ITaskBackend
    {
        /// <summary>
        /// State starts at 3 and Stop resets it to 3. Enabled is kept beside the XML because Read
        /// overlays it onto the parsed record.
        /// </summary>
        internal sealed class Entry { public string Xml, Sddl; public bool Enabled; public int State = 3; }

        public readonly Dictionary<string, Entry> Tasks = new Dictionary<string, Entry>();
        public readonly List<string> Calls = new List<string>();
        /// <summary>Called before each registration; a returned exception is thrown after the call's effect, if any.</summary>
        public Func<int, Exception> RegisterFailure = attempt => null;
        /// <summary>
        /// When set, a failing registration still stores its definition before throwing, so a
        /// replacement takes effect even though an error follows.
        /// </summary>
        public bool RegisterStoresBeforeFailing;
        /// <summary>
        /// Turns disable requests into a recorded no-op, so a task can stay enabled.
        /// </summary>
        public bool IgnoreDisable;
        /// <summary>
        /// Counts Register calls over the backend's lifetime; RegisterFailure receives this count
        /// starting at 1.
        /// </summary>
        private int registrations;

        /// <summary>
        /// Seeds or overwrites a slot without adding to Calls, so a test's setup does not show up
        /// in call assertions.
        /// </summary>
        public void Put(TaskSlot slot, string xml, string sddl, bool enabled)
        {
            Tasks[slot.Name] = new Entry { Xml = xml, Sddl = sddl, Enabled = enabled };
        }

        public void Connect() { }

        public TaskRecord Read(TaskSlot slot)
        {
            Entry entry;
            // A missing slot reads as null rather than throwing.
            if (!Tasks.TryGetValue(slot.Name, out entry)) { return null; }
            var record = TaskXml.Read(entry.Xml);
            // Parsed fields come from the XML, while the name, the runtime enabled flag, the state
            // and the SDDL come from the entry, so a test can make them disagree with the
            // definition.
            record.Name = slot.Name; record.Enabled = entry.Enabled; record.State = entry.State; record.Sddl = entry.Sddl;
            return record;
        }

        public void SetEnabled(TaskSlot slot, bool enabled)
        {
            Calls.Add("SetEnabled " + slot.Name + " " + enabled);
            // The call is logged before the ignore check, so a suppressed disable still appears in
            // Calls.
            if (IgnoreDisable && !enabled) { return; }
            var entry = Tasks[slot.Name];
            // Both the XML Enabled element and the flag change, which keeps them in step; an
            // unknown slot throws from the dictionary indexer.
            entry.Xml = TaskXml.WithEnabled(entry.Xml, enabled); entry.Enabled = enabled;
        }

        public void Stop(TaskSlot slot) { Calls.Add("Stop " + slot.Name); Tasks[slot.Name].State = 3; }

        public void Delete(TaskSlot slot) { Calls.Add("Delete " + slot.Name); Tasks.Remove(slot.Name); }

        public void Register(string xml, string principal, string sddl, int flags, bool definitionInterface)
        {
            Calls.Add("Register " + principal + " flags=" + flags + " definition=" + definitionInterface + " sddl=" + (sddl != null));
            // Pre-increment makes the first attempt number 1.
            var failure = RegisterFailure(++registrations);
            if (failure == null || RegisterStoresBeforeFailing)
            {
                // Registration always lands in the current slot. A null SDDL is replaced by a
                // default descriptor without the protected flag, and the enabled state is taken
                // from the definition's Enabled element.
                Put(TaskSlot.Current, xml, sddl ?? "O:BAG:BAD:(A;;FA;;;SY)(A;;FA;;;BA)(A;;FR;;;" + principal + ")", TaskXml.Read(xml).DefinitionEnabled);
            }
            // The chosen exception reaches the setup code wrapped in TaskRegistrationApiException.
            if (failure != null) { throw new TaskRegistrationApiException(failure); }
        }

        public void SetSecurity(string sddl) { Calls.Add("SetSecurity"); Tasks[TaskSlot.Current.Name].Sddl = sddl; }

        /// <summary>
        /// Does nothing, so tests never wait.
        /// </summary>
        public void Sleep(int milliseconds) { }

        public void Dispose() { Calls.Add("Dispose"); }
    }

    internal sealed class TestPlatform : ITaskSecurityPlatform
    {
        /// <summary>
        /// Returns the same administrator SID for every session.
        /// </summary>
        public TaskIdentity Administrator = new TaskIdentity { Sid = Fixture.UserSid };
        /// <summary>
        /// One flag drives both IsExecutablePresent and PathExists.
        /// </summary>
        public bool ExecutablePresent = true;
        public TaskIdentity GetInteractiveAdministrator(int sessionId) { return Administrator; }
        public bool IsExecutablePresent(string path) { return ExecutablePresent; }
        public bool PathExists(string path) { return ExecutablePresent; }
        /// <summary>
        /// Returns the same fixed descriptor for every path, whether file or directory.
        /// </summary>
        public string ReadPathSecurity(string path, bool directory) { return "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;0x1200a9;;;BU)"; }
        public string WindowsDirectory { get { return @"C:\Windows"; } }
    }

    /// <summary>
    /// TaskSecurity, except where it resolves Windows drive paths, which Mono cannot: there the
    /// request's paths are taken as they are.
    /// </summary>
    internal sealed class TestPolicy : ITaskPolicy
    {
        public readonly TestPlatform Platform = new TestPlatform();
        private readonly TaskSecurity security;

        public TestPolicy() { security = new TaskSecurity(Platform); }

        /// <summary>
        /// Skips drive-path resolution and builds the expected action straight from the request's
        /// install root. It throws when the executable is required and the flag says it is missing.
        /// </summary>
        public TaskActionSpec ExpectedDirectAction(TaskRequest request, bool requireExecutable)
        {
            if (requireExecutable && !Platform.ExecutablePresent) { throw new InvalidOperationException("The launch task target must be the installed RENDAREN.exe."); }
            return Fixture.Action(request.InstallRoot);
        }

        public TaskActionSpec CompatiblePriorDirect(TaskRecord task, bool requireExecutableAbsent)
        {
            // When the executable must be absent, a target that still exists is refused. Otherwise
            // the prior task's own action is accepted as compatible.
            if (requireExecutableAbsent && Platform.PathExists(task.Path)) { throw new InvalidOperationException("The prior RENDAREN direct task target still exists."); }
            return new TaskActionSpec { Path = task.Path, WorkingDirectory = task.WorkingDirectory, Arguments = task.Arguments, Description = task.Description };
        }

        /// <summary>
        /// A recoverable task must match the expected action exactly and must also pass the
        /// removal-security check.
        /// </summary>
        public void AssertRecoverableTask(TaskRecord task, TaskActionSpec expectedAction, string expectedSid)
        {
            security.AssertExactTask(task, expectedAction, expectedSid);
            security.AssertRemovalSecurity(task);
        }

        /// <summary>
        /// Does nothing, so every repair target passes here.
        /// </summary>
        public void AssertProtectedRepairTarget(TaskActionSpec expectedAction) { }

        public TaskIdentity GetInteractiveAdministrator(int installerSessionId) { return security.GetInteractiveAdministrator(installerSessionId); }
        public bool IsExecutablePresent(string path) { return security.IsExecutablePresent(path); }
        public string NormalizeSid(string identity) { return security.NormalizeSid(identity); }
        public TaskActionSpec AssertLegacyBroker(TaskRecord task, TaskRequest request, string expectedSid) { return security.AssertLegacyBroker(task, request, expectedSid); }
        public void AssertExactTask(TaskRecord task, TaskActionSpec expectedAction, string expectedSid) { security.AssertExactTask(task, expectedAction, expectedSid); }
        public void AssertExactSecurity(TaskRecord task) { security.AssertExactSecurity(task); }
        public void AssertRemovalSecurity(TaskRecord task) { security.AssertRemovalSecurity(task); }
    }

    internal static class Fixture
    {
        public const string UserSid = "S-1-5-21-1000-2000-3000-1001";
        public const string Root = @"C:\Program Files\RENDAREN";

        public static TaskActionSpec Action(string root)
        {
            return new TaskActionSpec { Path = root + @"\RENDAREN.exe", Arguments = "--elevated-launch-v1", WorkingDirectory = root, Description = "LANMEVIA RENDAREN elevated desktop launch v1" };
        }

        public static string[] Args(string action, params string[] extra)
        {
            // Supplies every required argument with the fixture root and session 1, then appends
            // any extra flags after them.
            var args = new List<string> { "-Action", action, "-Executable", Root + @"\RENDAREN.exe", "-InstallRoot", Root, "-InstallerSessionId", "1" };
            args.AddRange(extra);
            return args.ToArray();
        }

        public static int Run(string[] args, RecordingBackend backend, TestPolicy policy, out string output)
        {
            var text = new System.IO.StringWriter();
            // The platform check does nothing and both factories return the given doubles, so the
            // run sees exactly what the test seeded.
            var result = Program.Run(args, () => { }, () => backend, () => policy, text, null);
            output = text.ToString();
            return result;
        }
    }
}
