/*
 * Checks the setup program's rules that need no task backend: argument parsing, shortening of
 * console messages, reading and toggling Task Scheduler XML, and the SDDL checks in TaskSecurity
 * for tasks and for paths. Rejections are matched on exception type and on the exact message, so
 * any change of wording in the rules breaks these tests. Secured builds a record from the exact
 * direct definition and then overrides only its SDDL. Each security case therefore differs from
 * the accepted one only in the descriptor.
 */
using System;
using Rendaren.SetupTasks;
using Xunit;

namespace Rendaren.SetupTasks.Tests
{
    public class SetupRuleTests
    {
        /// <summary>
        /// Arguments are joined with '|' and split back. Names compare case-insensitively, so
        /// -ACTION duplicates -Action and the message echoes the repeated spelling. A trailing name
        /// with no value counts as missing, a blank value is refused, and action values are
        /// case-sensitive. The session id must be plain digits within Int32, and 2147483648 is one
        /// past 2147483647. The cleanup flag is allowed once and only with Uninstall, a lower-case
        /// generation GUID is refused, and a NUL inside a value is invalid.
        /// </summary>
        [Theory]
        [InlineData("-Action|Install|-Executable|x|-InstallRoot|y|-InstallerSessionId|1|-Bogus|z", "Unknown RENDAREN setup argument: -Bogus")]
        [InlineData("-Action|Install|-ACTION|Repair|-Executable|x|-InstallRoot|y|-InstallerSessionId|1", "Missing or duplicate RENDAREN setup argument: -ACTION")]
        [InlineData("-Action|Install|-Executable|x|-InstallRoot|y|-InstallerSessionId", "Missing or duplicate RENDAREN setup argument: -InstallerSessionId")]
        [InlineData("-Action|Install|-Executable|x|-InstallRoot| |-InstallerSessionId|1", "Required RENDAREN setup argument: -installroot")]
        [InlineData("-Action|install|-Executable|x|-InstallRoot|y|-InstallerSessionId|1", "Unsupported RENDAREN setup action.")]
        [InlineData("-Action|Install|-Executable|x|-InstallRoot|y|-InstallerSessionId|+1", "Invalid installer session identifier.")]
        [InlineData("-Action|Install|-Executable|x|-InstallRoot|y|-InstallerSessionId|2147483648", "Invalid installer session identifier.")]
        [InlineData("-Action|Install|-Executable|x|-InstallRoot|y|-InstallerSessionId|1|-AllowCompatiblePriorDirectTaskCleanup", "Compatibility cleanup is limited to Uninstall.")]
        [InlineData("-Action|Uninstall|-AllowCompatiblePriorDirectTaskCleanup|-allowcompatiblepriordirecttaskcleanup|-Executable|x|-InstallRoot|y|-InstallerSessionId|1", "Duplicate compatibility flag.")]
        [InlineData("-Action|Install|-Executable|x|-InstallRoot|y|-InstallerSessionId|1|-RuntimeGeneration|{0f8fad5b-d9cb-469f-a165-70867728950e}", "Invalid RENDAREN runtime generation.")]
        [InlineData("-Action|Install|-Executable|x\0|-InstallRoot|y|-InstallerSessionId|1", "Invalid RENDAREN setup argument.")]
        public void ParseArguments_rejects(string joined, string message)
        {
            var error = Assert.Throws<ArgumentException>(() => Program.ParseArguments(joined.Split('|')));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void ParseArguments_accepts_case_insensitive_names_and_the_canonical_generation()
        {
            // The flag may come first and names may use any case. Leading zeros in the session id
            // still parse to 42, and the upper-case braced generation is kept verbatim.
            var request = Program.ParseArguments(new[] { "-allowcompatiblepriordirecttaskcleanup", "-ACTION", "Uninstall", "-executable", "x", "-InstallRoot", "y", "-InstallerSessionId", "0042", "-RuntimeGeneration", "{0F8FAD5B-D9CB-469F-A165-70867728950E}" });
            Assert.Equal("Uninstall", request.Action);
            Assert.Equal(42, request.InstallerSessionId);
            Assert.True(request.AllowCompatiblePriorDirectTaskCleanup);
            Assert.Equal("{0F8FAD5B-D9CB-469F-A165-70867728950E}", request.RuntimeGeneration);
            // Without -RuntimeGeneration the request carries an empty string rather than null.
            Assert.Equal("", Program.ParseArguments(new[] { "-Action", "Discover", "-Executable", "x", "-InstallRoot", "y", "-InstallerSessionId", "1" }).RuntimeGeneration);
        }

        [Fact]
        public void FormatConsoleOutput_passes_success_and_shortens_failures()
        {
            // Exit 0 returns the text unchanged, even when a log path is given.
            Assert.Equal("done", Program.FormatConsoleOutput(0, "done", "/tmp/log"));
            // This failure has no log and no hex codes, so the 401 characters are cut to the first
            // 400, followed by "..." and the note that the log is unavailable.
            Assert.Equal(new string('a', 400) + "... Diagnostic log unavailable.", Program.FormatConsoleOutput(1, new string('a', 401), null));
            // Hex codes are collected in order of first appearance, upper-cased and without
            // duplicates, so 0x8007000e and 0x8007000E collapse into one.
            Assert.Equal("RENDAREN task setup failed (0x8007000E, 0x80070005). Full diagnostic log: /tmp/log", Program.FormatConsoleOutput(1, "a 0x8007000e b 0x8007000E c 0x80070005", "/tmp/log"));
            // Any non-zero exit counts as a failure; when there are no codes, the parenthesised
            // list is left out.
            Assert.Equal("RENDAREN task setup failed. Full diagnostic log: /tmp/log", Program.FormatConsoleOutput(20, "no codes", "/tmp/log"));
            // At most six codes are listed, so the seventh is dropped.
            Assert.Equal("RENDAREN task setup failed (0x00000001, 0x00000002, 0x00000003, 0x00000004, 0x00000005, 0x00000006). Full diagnostic log: L", Program.FormatConsoleOutput(1, "0x00000001 0x00000002 0x00000003 0x00000004 0x00000005 0x00000006 0x00000007", "L"));
        }

        [Fact]
        public void TaskXml_round_trips_the_direct_definition_and_toggles_only_enabled()
        {
            var action = Fixture.Action(Fixture.Root);
            var xml = TaskXml.CreateDirect(action, Fixture.UserSid, true);
            var record = TaskXml.Read(xml);
            // Read takes the registration name from the definition itself.
            Assert.Equal("LANMEVIA.RENDARENDesktop.Launch.1", record.Name);
            Assert.Equal(new object[] { action.Path, action.Arguments, action.WorkingDirectory, action.Description, Fixture.UserSid }, new object[] { record.Path, record.Arguments, record.WorkingDirectory, record.Description, record.PrincipalUserId });
            // The direct definition fixes one action, no triggers, an executable action type, the
            // highest run level, interactive-token logon and a multiple-instance value of 2.
            Assert.Equal(new[] { 1, 0, 0, TaskActionType.Executable, TaskRunLevel.Highest, TaskLogonType.InteractiveToken, 2 }, new[] { record.ActionCount, record.TriggerCount, record.ActionCount - 1, record.ActionType, record.RunLevel, record.LogonType, record.MultipleInstances });
            Assert.True(record.Enabled && record.DefinitionEnabled && record.AllowDemandStart);
            Assert.False(record.StartWhenAvailable || record.DisallowStartIfOnBatteries || record.StopIfGoingOnBatteries);
            Assert.Equal("PT0S", record.ExecutionTimeLimit);
            var disabled = TaskXml.WithEnabled(xml, false);
            // WithEnabled changes only the text of the Enabled element; the rest of the document
            // must match exactly.
            Assert.Equal(xml.Replace("<Enabled>true</Enabled>", "<Enabled>false</Enabled>"), disabled);
            Assert.False(TaskXml.Read(disabled).DefinitionEnabled);
            // The disabled copy must still pass AssertExactTask, so a definition that differs only
            // in Enabled still counts as exact.
            new TaskSecurity(new TestPlatform()).AssertExactTask(TaskXml.Read(disabled), action, Fixture.UserSid);
        }

        [Fact]
        public void TaskXml_applies_schema_defaults_and_rejects_foreign_documents()
        {
            // A minimal document in the task namespace, where missing settings fall back to
            // defaults. Enabled and both battery flags read true, the time limit is 72 hours,
            // Queue maps to 1, and an absent run level reads 0.
            var record = TaskXml.Read("<Task xmlns=\"" + TaskXml.Namespace + "\"><Principals><Principal><UserId>u</UserId></Principal></Principals><Settings><MultipleInstancesPolicy>Queue</MultipleInstancesPolicy></Settings></Task>");
            Assert.True(record.DefinitionEnabled && record.DisallowStartIfOnBatteries && record.StopIfGoingOnBatteries);
            Assert.Equal("PT72H", record.ExecutionTimeLimit);
            Assert.Equal(1, record.MultipleInstances);
            Assert.Equal(0, record.RunLevel);
            // A document without the task namespace, or without a Principal element, is refused. A
            // DTD is rejected by the XML reader itself, and WithEnabled refuses a bare Task
            // element.
            Assert.Throws<InvalidOperationException>(() => TaskXml.Read("<Task><Principals/></Task>"));
            Assert.Throws<InvalidOperationException>(() => TaskXml.Read("<Task xmlns=\"" + TaskXml.Namespace + "\"><Principals/></Task>"));
            Assert.Throws<System.Xml.XmlException>(() => TaskXml.Read("<!DOCTYPE Task [<!ENTITY x \"y\">]><Task xmlns=\"" + TaskXml.Namespace + "\"/>"));
            Assert.Throws<InvalidOperationException>(() => TaskXml.WithEnabled("<Task xmlns=\"" + TaskXml.Namespace + "\"/>", true));
        }

        /// <summary>
        /// Starts from the exact direct definition, so only the supplied SDDL can make a check
        /// fail; null stands for a descriptor that could not be read.
        /// </summary>
        private static TaskRecord Secured(string sddl)
        {
            var record = TaskXml.Read(TaskXml.CreateDirect(Fixture.Action(Fixture.Root), Fixture.UserSid, true));
            record.Sddl = sddl;
            return record;
        }

        /// <summary>
        /// Each case breaks the accepted descriptor in exactly one way: no P, so the DACL is not
        /// protected; owner SY instead of BA; full access instead of read for the user; BU instead
        /// of the user SID; an extra ACE; and a container-inherit flag on the administrators ACE.
        /// </summary>
        [Theory]
        [InlineData("O:BAG:BAD:(A;;FA;;;SY)(A;;FA;;;BA)(A;;FR;;;" + Fixture.UserSid + ")")]
        [InlineData("O:SYG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FR;;;" + Fixture.UserSid + ")")]
        [InlineData("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;" + Fixture.UserSid + ")")]
        [InlineData("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FR;;;BU)")]
        [InlineData("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FR;;;" + Fixture.UserSid + ")(A;;FR;;;BU)")]
        [InlineData("O:BAG:BAD:P(A;;FA;;;SY)(A;CI;FA;;;BA)(A;;FR;;;" + Fixture.UserSid + ")")]
        public void AssertExactSecurity_rejects_anything_but_the_protected_three_ace_dacl(string sddl)
        {
            var security = new TaskSecurity(new TestPlatform());
            security.AssertExactSecurity(Secured(TaskManager.NewSddl(Fixture.UserSid)));
            Assert.Throws<TaskSecurityException>(() => security.AssertExactSecurity(Secured(sddl)));
            var unreadable = Secured(null);
            // A null descriptor on its own is a security failure. A recorded read error takes
            // precedence and is rethrown as its own type.
            Assert.Throws<TaskSecurityException>(() => security.AssertExactSecurity(unreadable));
            unreadable.SecurityReadError = new UnauthorizedAccessException("denied");
            Assert.Throws<UnauthorizedAccessException>(() => security.AssertExactSecurity(unreadable));
        }

        [Fact]
        public void AssertRemovalSecurity_requires_an_administrator_owner_and_no_foreign_write()
        {
            var security = new TaskSecurity(new TestPlatform());
            // Owner SYSTEM is accepted and deny entries are ignored, and Users may hold read
            // access. BU as owner, write access for BU, or no DACL at all is refused.
            security.AssertRemovalSecurity(Secured("O:SYD:(A;;FA;;;BA)(A;;FR;;;BU)(D;;FA;;;WD)"));
            Assert.Throws<TaskSecurityException>(() => security.AssertRemovalSecurity(Secured("O:BUD:(A;;FA;;;BA)")));
            Assert.Throws<TaskSecurityException>(() => security.AssertRemovalSecurity(Secured("O:BAD:(A;;FA;;;BA)(A;;FW;;;BU)")));
            Assert.Throws<TaskSecurityException>(() => security.AssertRemovalSecurity(Secured("O:BA")));
        }

        [Fact]
        public void AssertProtectedPathAcl_refuses_paths_writable_by_non_administrators()
        {
            // A protected DACL passes when Users hold only the mask shown and full access is given
            // only inherit-only to the creator owner.
            TaskSecurity.AssertProtectedPathAcl("O:SYD:P(A;;FA;;;SY)(A;;0x1200a9;;;BU)(A;OICIIO;GA;;;CO)", true);
            // An inherit-only full-access ACE for Users passes when the flag is false and a deny
            // entry for Users follows. On its own, with the flag true, it is refused.
            TaskSecurity.AssertProtectedPathAcl("O:BAD:(A;OICIIO;FA;;;BU)(D;;FA;;;BU)", false);
            Assert.Throws<InvalidOperationException>(() => TaskSecurity.AssertProtectedPathAcl("O:BAD:(A;OICIIO;FA;;;BU)", true));
            // Write access for authenticated users is refused, and so is a Users owner.
            Assert.Throws<InvalidOperationException>(() => TaskSecurity.AssertProtectedPathAcl("O:BAD:(A;;FW;;;AU)", false));
            Assert.Throws<InvalidOperationException>(() => TaskSecurity.AssertProtectedPathAcl("O:BUD:(A;;FA;;;BA)", false));
        }
    }
}
