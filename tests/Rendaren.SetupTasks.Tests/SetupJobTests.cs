/*
 * Drives the launch-task setup program end to end through Fixture.Run with a RecordingBackend and
 * a TestPolicy. Each test checks the exit code, the console text, the ordered backend calls and
 * the tasks left stored afterwards. xUnit builds a new instance per test, so every test starts
 * with an empty backend and a policy that reports the executable as present. Prior tasks are
 * seeded with Put before the run. Failure paths are staged through the backend's RegisterFailure,
 * RegisterStoresBeforeFailing and IgnoreDisable switches and through the platform's
 * ExecutablePresent flag.
 */
using System;
using System.Linq;
using Rendaren.SetupTasks;
using Xunit;

namespace Rendaren.SetupTasks.Tests
{
    public class SetupJobTests
    {
        private readonly RecordingBackend backend = new RecordingBackend();
        private readonly TestPolicy policy = new TestPolicy();
        /// <summary>
        /// Holds the console text captured by the most recent Fixture.Run call.
        /// </summary>
        private string output;

        /// <summary>
        /// Seeds the current slot with a direct task for the given root and the exact SDDL for the
        /// fixture user. The enabled state is the same in the XML and in the stored flag.
        /// </summary>
        private void PutCurrent(string root, bool enabled)
        {
            backend.Put(TaskSlot.Current, TaskXml.CreateDirect(Fixture.Action(root), Fixture.UserSid, enabled), TaskManager.NewSddl(Fixture.UserSid), enabled);
        }

        [Fact]
        public void Install_registers_the_exact_secure_enabled_task()
        {
            Assert.Equal(0, Fixture.Run(Fixture.Args("Install"), backend, policy, out output));
            Assert.Equal("RENDAREN launch task installed for " + Fixture.UserSid + " (" + Fixture.UserSid + ").", output);
            // Install must issue exactly one Register, using both the definition interface and an
            // explicit SDDL, followed only by disposing the backend.
            Assert.Equal(new[] { "Register " + Fixture.UserSid + " flags=18 definition=True sddl=True", "Dispose" }, backend.Calls);
            var task = backend.Read(TaskSlot.Current);
            Assert.Equal(TaskXml.CreateDirect(Fixture.Action(Fixture.Root), Fixture.UserSid, true), task.Xml);
            Assert.Equal(TaskManager.NewSddl(Fixture.UserSid), task.Sddl);
        }

        [Fact]
        public void InstallOptional_updates_an_exact_prior_task_in_place()
        {
            PutCurrent(Fixture.Root, true);
            Assert.Equal(0, Fixture.Run(Fixture.Args("InstallOptional"), backend, policy, out output));
            // An exact prior task is registered again with a different flag value than a fresh
            // install (20 against 18) instead of being deleted first.
            Assert.Equal("Register " + Fixture.UserSid + " flags=20 definition=True sddl=True", backend.Calls[0]);
            Assert.True(backend.Read(TaskSlot.Current).Enabled);
        }

        [Fact]
        public void Repair_registers_disabled_then_enables_after_verification()
        {
            Assert.Equal(0, Fixture.Run(Fixture.Args("Repair"), backend, policy, out output));
            Assert.Equal("The exact secure RENDAREN launch task was repaired.", output);
            // Repair registers first and then enables the task in a separate call; the test pins
            // this order in Calls.
            Assert.Equal(new[] { "Register " + Fixture.UserSid + " flags=18 definition=True sddl=True", "SetEnabled " + TaskSlot.Current.Name + " True", "Dispose" }, backend.Calls);
        }

        [Fact]
        public void Uninstall_disables_then_deletes_the_exact_task()
        {
            PutCurrent(Fixture.Root, true);
            Assert.Equal(0, Fixture.Run(Fixture.Args("Uninstall"), backend, policy, out output));
            Assert.Equal("RENDAREN launch task removed.", output);
            // The task is disabled before it is deleted, and both calls name the current slot.
            Assert.Equal(new[] { "SetEnabled " + TaskSlot.Current.Name + " False", "Delete " + TaskSlot.Current.Name, "Dispose" }, backend.Calls);
        }

        [Fact]
        public void Uninstall_with_cleanup_removes_a_compatible_prior_layout_only_when_allowed()
        {
            // This task sits at a different root and its executable is gone, so it no longer
            // matches the expected action. Plain Uninstall therefore refuses and leaves it in
            // place, while the cleanup switch lets the policy accept it as a compatible prior
            // layout.
            PutCurrent(@"C:\Old\RENDAREN", true);
            policy.Platform.ExecutablePresent = false;
            Assert.Equal(1, Fixture.Run(Fixture.Args("Uninstall"), backend, policy, out output));
            Assert.Contains("Refusing to remove an unrecognized same-name launch task.", output);
            Assert.NotNull(backend.Read(TaskSlot.Current));

            Assert.Equal(0, Fixture.Run(Fixture.Args("Uninstall", "-AllowCompatiblePriorDirectTaskCleanup"), backend, policy, out output));
            Assert.Equal("Verified prior RENDAREN launch task was removed for repair.", output);
            Assert.Null(backend.Read(TaskSlot.Current));
        }

        [Fact]
        public void Discover_prints_the_install_root_of_a_recoverable_task()
        {
            Assert.Equal(0, Fixture.Run(Fixture.Args("Discover"), backend, policy, out output));
            // With no task stored, Discover succeeds and prints nothing.
            Assert.Equal("", output);
            PutCurrent(@"C:\Old\RENDAREN", true);
            Assert.Equal(0, Fixture.Run(Fixture.Args("Discover"), backend, policy, out output));
            Assert.Equal(@"C:\Old\RENDAREN", output);
            Assert.DoesNotContain(backend.Calls, call => call.StartsWith("Delete", StringComparison.Ordinal));
        }

        [Fact]
        public void RemoveRetired_deletes_only_the_retired_definition()
        {
            // The retired definition is the direct one with its launch argument swapped. It is
            // stored in the retired slot, which the backend's Register never writes.
            var retired = TaskXml.CreateDirect(Fixture.Action(Fixture.Root), Fixture.UserSid, true).Replace("--elevated-launch-v1", "--elevated-task");
            backend.Put(TaskSlot.Retired, retired, TaskManager.NewSddl(Fixture.UserSid), true);
            Assert.Equal(0, Fixture.Run(Fixture.Args("RemoveRetired"), backend, policy, out output));
            // The message reports the end state, so it reads "absent" even though a deletion just
            // took place.
            Assert.Equal("Retired RENDAREN task is absent.", output);
            Assert.Contains("Delete " + TaskSlot.Retired.Name, backend.Calls);

            // A same-name retired task with a different argument and no SDDL must be left alone,
            // and the run must end with exit 1.
            backend.Put(TaskSlot.Retired, retired.Replace("--elevated-task", "--other"), null, true);
            Assert.Equal(1, Fixture.Run(Fixture.Args("RemoveRetired"), backend, policy, out output));
            Assert.Contains("Refusing to remove a same-name task that is not the retired RENDAREN definition.", output);
        }

        [Fact]
        public void Run_reports_bad_arguments_and_platform_refusal_before_touching_the_backend()
        {
            var text = new System.IO.StringWriter();
            var created = false;
            // Run receives the platform check, the backend factory, the policy factory and the
            // writer as parameters, and created records whether the backend factory ever ran. Here
            // argument parsing fails before anything else happens.
            Assert.Equal(1, Program.Run(Fixture.Args("Install", "-Bogus"), () => { }, () => { created = true; return backend; }, () => policy, text, null));
            Assert.Equal("RENDAREN launch-task setup failed. Unknown RENDAREN setup argument: -Bogus (HRESULT 0x80070057).", text.ToString());
            text = new System.IO.StringWriter();
            // The platform check throws, and its message is passed through after the fixed prefix.
            // Across both runs the backend factory is never called.
            Assert.Equal(1, Program.Run(Fixture.Args("Install"), () => { throw new PlatformNotSupportedException("RENDAREN task setup requires Windows x64."); }, () => { created = true; return backend; }, () => policy, text, null));
            Assert.StartsWith("RENDAREN launch-task setup failed. RENDAREN task setup requires Windows x64.", text.ToString());
            Assert.False(created);
        }

        [Theory]
        [InlineData(true, 20, "remained unchanged")]
        [InlineData(false, 21, "remained unchanged")]
        public void Install_keeps_an_exact_prior_task_when_registration_is_denied(bool enabled, int expected, string text)
        {
            // Registration is always denied and nothing is stored, so the prior task survives. The
            // exit code shows whether that task was enabled (20) or disabled (21).
            PutCurrent(Fixture.Root, enabled);
            backend.RegisterFailure = attempt => new UnauthorizedAccessException("denied");
            Assert.Equal(expected, Fixture.Run(Fixture.Args("Install"), backend, policy, out output));
            Assert.Contains(text, output);
            Assert.Equal(enabled, backend.Read(TaskSlot.Current).Enabled);
        }

        [Fact]
        public void Install_restores_the_prior_task_when_a_denied_registration_replaced_it()
        {
            // Rewrites the version attribute so the prior XML can be told apart from the
            // definition Install registers. The final assertion then proves that the exact prior
            // text was put back.
            var prior = TaskXml.CreateDirect(Fixture.Action(Fixture.Root), Fixture.UserSid, false).Replace("version=\"1.2\"", "version=\"1.3\"");
            backend.Put(TaskSlot.Current, prior, TaskManager.NewSddl(Fixture.UserSid), false);
            backend.RegisterStoresBeforeFailing = true;
            // Attempt 1 stores the new definition and then throws, so the prior task is
            // overwritten. Later attempts succeed, which lets setup register the saved prior
            // again; exit 21 matches a disabled prior.
            backend.RegisterFailure = attempt => attempt == 1 ? new UnauthorizedAccessException("denied") : null;
            Assert.Equal(21, Fixture.Run(Fixture.Args("Install"), backend, policy, out output));
            Assert.StartsWith("RENDAREN launch task update failed, but the exact secure prior task was restored.", output);
            Assert.Equal(prior, backend.Read(TaskSlot.Current).Xml);
        }

        [Theory]
        [InlineData("InstallOptional", "RENDAREN task registration is unavailable; the launch task is absent")]
        [InlineData("Repair", "RENDAREN task repair is unavailable; the task is absent")]
        public void Optional_registration_that_is_unavailable_ends_in_manual_mode(string action, string text)
        {
            // Every registration fails with a generic COM error. For the optional actions this is
            // not fatal: the run ends with exit 22 and no task stored.
            backend.RegisterFailure = attempt => new System.Runtime.InteropServices.COMException("Unspecified error", unchecked((int)0x80004005));
            Assert.Equal(22, Fixture.Run(Fixture.Args(action), backend, policy, out output));
            Assert.StartsWith(text, output);
            Assert.Empty(backend.Tasks);
        }

        [Fact]
        public void Install_fails_when_a_generic_registration_error_persists()
        {
            backend.RegisterFailure = attempt => new System.Runtime.InteropServices.COMException("Unspecified error", unchecked((int)0x80004005));
            Assert.Equal(1, Fixture.Run(Fixture.Args("Install"), backend, policy, out output));
            Assert.Contains("Windows rejected every secure RENDAREN task registration path", output);
            // Install tries four registration variants before giving up with exit 1.
            Assert.Equal(4, backend.Calls.Count(call => call.StartsWith("Register", StringComparison.Ordinal)));
        }

        [Fact]
        public void Uninstall_refuses_to_delete_a_task_that_stays_enabled()
        {
            PutCurrent(Fixture.Root, true);
            // Disable calls are recorded but have no effect, so the task stays enabled and no
            // deletion may be attempted.
            backend.IgnoreDisable = true;
            Assert.Equal(1, Fixture.Run(Fixture.Args("Uninstall"), backend, policy, out output));
            Assert.Contains("The RENDAREN task could not be disabled.", output);
            Assert.NotNull(backend.Read(TaskSlot.Current));
            Assert.DoesNotContain(backend.Calls, call => call.StartsWith("Delete", StringComparison.Ordinal));
        }
    }
}
