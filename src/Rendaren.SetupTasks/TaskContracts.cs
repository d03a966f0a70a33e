using System;

namespace Rendaren.SetupTasks {
    /// <summary>
    /// The Task Scheduler operations that TaskManager needs, so the Windows COM backend can be
    /// replaced by a recording backend in tests.
    /// </summary>
    public interface ITaskBackend : IDisposable {
        void Connect();
        /// <summary>Returns null when no task is registered in the slot.</summary>
        TaskRecord Read(TaskSlot slot);
        void SetEnabled(TaskSlot slot, bool enabled);
        void Stop(TaskSlot slot);
        void Delete(TaskSlot slot);
        void Register(string xml, string principal, string sddl, int flags, bool definitionInterface);
        /// <summary>Replaces the security descriptor of the current launch task.</summary>
        void SetSecurity(string sddl);
        void Sleep(int milliseconds);
    }

    /// <summary>
    /// The two fixed task names that setup may touch.
    /// </summary>
    public sealed class TaskSlot {
        public static readonly TaskSlot Current = new TaskSlot("LANMEVIA.RENDARENDesktop.Launch.1");
        public static readonly TaskSlot Retired = new TaskSlot("LANMEVIA.RENDARENDesktop.Elevated");
        private TaskSlot(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// The identity, path and security rules that TaskManager applies; TaskSecurity is the real one.
    /// </summary>
    public interface ITaskPolicy {
        TaskIdentity GetInteractiveAdministrator(int installerSessionId);
        bool IsExecutablePresent(string path);
        string NormalizeSid(string identity);
        TaskActionSpec ExpectedDirectAction(TaskRequest request, bool requireExecutable);
        TaskActionSpec CompatiblePriorDirect(TaskRecord task, bool requireExecutableAbsent);
        TaskActionSpec AssertLegacyBroker(TaskRecord task, TaskRequest request, string expectedSid);
        void AssertExactTask(TaskRecord task, TaskActionSpec expectedAction, string expectedSid);
        void AssertRecoverableTask(TaskRecord task, TaskActionSpec expectedAction, string expectedSid);
        void AssertExactSecurity(TaskRecord task);
        void AssertRemovalSecurity(TaskRecord task);
        void AssertProtectedRepairTarget(TaskActionSpec expectedAction);
    }

    /// <summary>
    /// What TaskSecurity asks of the machine; WindowsPlatform answers on Windows.
    /// </summary>
    public interface ITaskSecurityPlatform {
        /// <summary>The interactive user of the session when that user is an administrator, else null.</summary>
        TaskIdentity GetInteractiveAdministrator(int sessionId);
        bool IsExecutablePresent(string path);
        bool PathExists(string path);
        /// <summary>The SDDL of the path's owner, group and DACL.</summary>
        string ReadPathSecurity(string path, bool directory);
        string WindowsDirectory { get; }
    }

    /// <summary>Task Scheduler 2.0 action type of an executable action.</summary>
    public static class TaskActionType {
        public const Int32 Executable = 0;
    }

    /// <summary>Task Scheduler 2.0 run level of a task that runs with the highest privileges.</summary>
    public static class TaskRunLevel {
        public const Int32 Highest = 1;
    }

    /// <summary>Task Scheduler 2.0 logon type of a task that runs in the user's interactive session.</summary>
    public static class TaskLogonType {
        public const Int32 InteractiveToken = 3;
    }
}
