/*
 * Drives Task Scheduler through late-bound dynamic COM calls. Connect creates the scheduler and
 * caches its root folder, and every task call fails with InvalidOperationException until it has
 * run. Each task object fetched for a call is released in a finally block, and Dispose or a later
 * Connect releases the cached folder and service. Read turns a missing task into null. Register
 * wraps any failure, including a missing connection, in TaskRegistrationApiException.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Rendaren.SetupTasks {
    /// <summary>
    /// Task Scheduler 2.0 through its COM automation interface ("Schedule.Service"), on the root
    /// task folder. COM failures of the mutating calls pass through unchanged, so callers can read
    /// their error codes.
    /// </summary>
    public sealed class WindowsTaskBackend : ITaskBackend {
        /// <summary>
        /// This is HRESULT 0x80070002, which wraps Win32 error 2 and is what GetTask raises for a
        /// missing task.
        /// </summary>
        private const int FileNotFoundHResult = -2147024894;
        // OWNER, GROUP and DACL security information.
        private const int TaskSecurityInformation = 7;
        /// <summary>
        /// TASK_DONT_ADD_PRINCIPAL_ACE keeps the scheduler from adding an entry for the task's
        /// principal, so the descriptor is set as given.
        /// </summary>
        private const int TaskDontAddPrincipalAce = 16;

        private object service;
        private object folder;

        public void Connect() {
            // Releasing first means a repeated Connect does not keep the earlier COM objects
            // alive.
            Release();
            Type type = Type.GetTypeFromProgID("Schedule.Service", true);
            dynamic scheduler = Activator.CreateInstance(type);
            service = scheduler;
            scheduler.Connect();
            folder = scheduler.GetFolder("\\");
        }

        public TaskRecord Read(TaskSlot slot) {
            dynamic task = Find(slot);
            if (task == null) return null;
            try {
                // Fields parsed from the XML come first; name, enabled flag and state are then
                // taken from the live task object.
                TaskRecord record = TaskXml.Read((string)task.Xml);
                record.Name = (string)task.Name;
                record.Enabled = (bool)task.Enabled;
                record.State = (int)task.State;
                // A descriptor that cannot be read is recorded on the record instead of failing
                // the whole read.
                try { record.Sddl = (string)task.GetSecurityDescriptor(TaskSecurityInformation); }
                catch (Exception error) { record.SecurityReadError = error; }
                return record;
            } finally { ReleaseObject(task); }
        }

        public void SetEnabled(TaskSlot slot, bool enabled) {
            dynamic task = Require(slot);
            try { task.Enabled = enabled; } finally { ReleaseObject(task); }
        }

        public void Stop(TaskSlot slot) {
            dynamic task = Require(slot);
            try { task.Stop(0); } finally { ReleaseObject(task); }
        }

        public void Delete(TaskSlot slot) {
            Folder().DeleteTask(slot.Name, 0);
        }

        public void Register(string xml, string principal, string sddl, int flags, bool definitionInterface) {
            dynamic registered = null;
            try {
                dynamic root = Folder();
                // With the definition interface the XML is loaded into a new definition object
                // before registration. Otherwise the raw XML is passed directly. Both paths
                // register under the current slot's name with no password and an interactive-token
                // logon.
                if (definitionInterface) {
                    dynamic definition = ((dynamic)service).NewTask(0);
                    try {
                        definition.XmlText = xml;
                        registered = root.RegisterTaskDefinition(TaskSlot.Current.Name, definition, flags, principal, null, TaskLogonType.InteractiveToken, sddl);
                    } finally { ReleaseObject(definition); }
                } else {
                    registered = root.RegisterTask(TaskSlot.Current.Name, xml, flags, principal, null, TaskLogonType.InteractiveToken, sddl);
                }
            } catch (Exception error) {
                throw new TaskRegistrationApiException(error);
            } finally { ReleaseObject(registered); }
        }

        public void SetSecurity(string sddl) {
            dynamic task = Require(TaskSlot.Current);
            try { task.SetSecurityDescriptor(sddl, TaskDontAddPrincipalAce); } finally { ReleaseObject(task); }
        }

        public void Sleep(int milliseconds) {
            Thread.Sleep(milliseconds);
        }

        public void Dispose() {
            Release();
        }

        private dynamic Folder() {
            if (folder == null) throw new InvalidOperationException("The Task Scheduler service is not connected.");
            return folder;
        }

        private dynamic Find(TaskSlot slot) {
            try { return Folder().GetTask(slot.Name); }
            catch (COMException error) { if (error.ErrorCode == FileNotFoundHResult) return null; throw; }
        }

        private dynamic Require(TaskSlot slot) {
            // Unlike Find, a missing task is not turned into null here; the COM error propagates
            // to the caller.
            return Folder().GetTask(slot.Name);
        }

        private void Release() {
            ReleaseObject(folder); folder = null;
            ReleaseObject(service); service = null;
        }

        private static void ReleaseObject(object value) {
            if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }
    }
}
