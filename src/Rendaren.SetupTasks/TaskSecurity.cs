/*
 * Validates a scheduled launch task and the files it points at before installer code creates,
 * repairs, recovers or removes it. Path and action checks normalize local drive paths and compare
 * them with expected values built from the install request. Principal checks resolve account names
 * to SIDs first, and security checks parse SDDL into raw descriptors and match each ACE against
 * fixed SID and mask rules. The legacy broker check takes apart an encoded PowerShell command
 * layer by layer and hashes each layer against fixed values. Every check reports failure by
 * throwing, and all file system and session queries go through the injected platform object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Rendaren.SetupTasks
{
    public sealed class TaskSecurity : ITaskPolicy
    {
        /// <summary>
        /// Joins the Administrators and SYSTEM SIDs as a trusted owner or grantee, but only for
        /// file and folder ACLs, not for the task's own DACL.
        /// </summary>
        private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
        private const string MarkerName = ".__lanmevia-rendaren-authorized-runtime-v1";
        /// <summary>
        /// Must match the start of the broker's argument string exactly, ordinal and
        /// case-sensitive; everything after it is treated as base64.
        /// </summary>
        private const string BrokerPrefix = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand ";
        /// <summary>
        /// Uppercase hex SHA-256 values in the same format that Sha256 returns, so plain string
        /// comparison works against them.
        /// </summary>
        private const string BrokerTemplateHash = "84A1A12EBB7E711FF1C5293A9C9AED2FF708BEFE4A56C8ACB290D1BEC0D452F6";
        private const string BrokerLoaderHash   = "40642A3D68B005752FAAB752E7FDBD99380215C4F4C953999F9E516B14DEA9F9";
        /// <summary>
        /// Upper bounds on the encoded argument length and on the inflated payload size, checked
        /// before the payload is parsed or hashed.
        /// </summary>
        private const int MaximumBrokerCharacters = 30000;
        private const int MaximumInflatedBrokerBytes = 65536;

        /// <summary>
        /// Neither encoder emits a byte order mark, and both throw on invalid byte sequences
        /// instead of substituting replacement characters. StrictUtf16 is little-endian, which is
        /// the byte order PowerShell's -EncodedCommand text uses.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly UnicodeEncoding StrictUtf16 = new UnicodeEncoding(false, false, true);

        private readonly ITaskSecurityPlatform platform;

        /// <summary>
        /// Uses the real Windows platform; the other constructor lets tests supply their own.
        /// </summary>
        public TaskSecurity() : this(new WindowsPlatform())
        {
        }

        public TaskSecurity(ITaskSecurityPlatform platform)
        {
            if (platform == null) { throw new ArgumentNullException("platform"); }
            this.platform = platform;
        }

        public TaskIdentity GetInteractiveAdministrator(int installerSessionId)
        {
            return platform.GetInteractiveAdministrator(installerSessionId);
        }

        public bool IsExecutablePresent(string path)
        {
            return platform.IsExecutablePresent(path);
        }

        /// <summary>
        /// Accepts either a SID string or an account name and returns the canonical SID string, so
        /// two spellings of the same principal compare equal. Text that does not parse as a SID is
        /// treated as an account name; if that name cannot be resolved, the translation exception
        /// reaches the caller.
        /// </summary>
        public string NormalizeSid(string identity)
        {
            if (string.IsNullOrWhiteSpace(identity)) { throw new InvalidOperationException("The task principal is empty."); }
            try { return new SecurityIdentifier(identity).Value; }
            catch (ArgumentException) { return new NTAccount(identity).Translate(typeof(SecurityIdentifier)).Value; }
        }

        /// <summary>
        /// Builds the only action a new launch task may have: RENDAREN.exe sitting directly in
        /// InstallRoot, with fixed arguments and description. The file name is compared
        /// case-sensitively, so "rendaren.exe" is rejected.
        /// </summary>
        public TaskActionSpec ExpectedDirectAction(TaskRequest request, bool requireExecutable)
        {
            if (request == null) { throw new ArgumentNullException("request"); }
            var root = NormalizeLocalPath(request.InstallRoot, false);
            var executable = NormalizeLocalPath(request.Executable, false);
            if (!string.Equals(Path.GetFileName(executable), "RENDAREN.exe", StringComparison.Ordinal) || !SamePath(Path.GetDirectoryName(executable), root)) { throw new InvalidOperationException("The expected task target is not the exact RENDAREN.exe under InstallRoot."); }
            // The file presence check is optional, so callers can compute the expected action
            // before the executable has been installed.
            if (requireExecutable && !platform.IsExecutablePresent(executable)) { throw new InvalidOperationException("The launch task target must be the installed RENDAREN.exe."); }
            return new TaskActionSpec { Path = executable, Arguments = "--elevated-launch-v1", WorkingDirectory = root, Description = "LANMEVIA RENDAREN elevated desktop launch v1" };
        }

        /// <summary>
        /// Checks run in a fixed order: name, action count and trigger count first, then the action
        /// fields, then the principal, then the settings. Any mismatch throws before the task is
        /// modified. "PT0S" is the ISO 8601 zero duration.
        /// </summary>
        public void AssertExactTask(TaskRecord task, TaskActionSpec expectedAction, string expectedSid)
        {
            AssertCurrentShape(task);
            if (expectedAction == null || !SameAction(task, expectedAction)) { throw new InvalidOperationException("Refusing to modify a same-name task that is not the exact RENDAREN launch definition."); }
            AssertPrincipal(task, expectedSid);
            if (!task.AllowDemandStart || task.StartWhenAvailable || task.DisallowStartIfOnBatteries || task.StopIfGoingOnBatteries || task.ExecutionTimeLimit != "PT0S" || task.MultipleInstances != 2) { throw new InvalidOperationException("The RENDAREN launch task settings do not match the authorized definition."); }
        }

        /// <summary>
        /// Works from the expected action, not from the task, and requires both paths to be
        /// canonical. Verification goes from the top of the tree down. On ancestors, inherit-only
        /// ACEs are ignored and a separate mask applies. The root also has its inherit-only ACEs
        /// checked, because they govern files created under it.
        /// </summary>
        public void AssertProtectedRepairTarget(TaskActionSpec expectedAction)
        {
            if (expectedAction == null) { throw new ArgumentNullException("expectedAction"); }
            var root = NormalizeLocalPath(expectedAction.WorkingDirectory, true);
            var executable = NormalizeLocalPath(expectedAction.Path, true);
            if (!SamePath(Path.GetDirectoryName(executable), root) || Path.GetFileName(executable) != "RENDAREN.exe") { throw new InvalidOperationException("Runtime repair requires the exact installed RENDAREN.exe."); }

            // Writable ancestor ACEs would let a lower-privileged principal replace either
            // the managed root or RENDAREN.exe between verification and launch.
            var ancestors = new List<string>();
            // GetDirectoryName returns null at the drive root, which ends the loop. For
            // "C:\Apps\R" this collects "C:\Apps" and then "C:\", and the reverse makes them
            // "C:\", "C:\Apps".
            for (var item = Path.GetDirectoryName(root); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item)) { ancestors.Add(item); }
            ancestors.Reverse();
            foreach (var ancestor in ancestors) { AssertPathAcl(platform.ReadPathSecurity(ancestor, true), false, 0x100D0040u); }
            AssertProtectedPathAcl(platform.ReadPathSecurity(root, true), true);
            AssertProtectedPathAcl(platform.ReadPathSecurity(executable, false), false);
        }

        private static void AssertCurrentShape(TaskRecord task)
        {
            // The name is compared case-insensitively. The task must have exactly one executable
            // action and no triggers, so it starts only on demand.
            if (task == null || !string.Equals(task.Name, "LANMEVIA.RENDARENDesktop.Launch.1", StringComparison.OrdinalIgnoreCase) || task.ActionCount != 1 || task.ActionType != TaskActionType.Executable || task.TriggerCount != 0) { throw new InvalidOperationException("The RENDAREN launch task has an unexpected name, actions, or triggers."); }
        }

        private void AssertPrincipal(TaskRecord task, string expectedSid)
        {
            // Both sides are normalized, so a task stored under an account name still matches an
            // expected SID.
            if (NormalizeSid(task.PrincipalUserId) != NormalizeSid(expectedSid) || task.RunLevel != TaskRunLevel.Highest || task.LogonType != TaskLogonType.InteractiveToken) { throw new InvalidOperationException("The RENDAREN launch task principal does not match the authorized definition."); }
        }

        /// <summary>
        /// Paths are compared loosely, while arguments and description must match exactly,
        /// including case.
        /// </summary>
        private static bool SameAction(TaskRecord task, TaskActionSpec expected) { return SamePath(task.Path, expected.Path) && SamePath(task.WorkingDirectory, expected.WorkingDirectory) && string.Equals(task.Arguments, expected.Arguments, StringComparison.Ordinal) && string.Equals(task.Description, expected.Description, StringComparison.Ordinal); }
        private static bool SamePath(string left, string right)
        {
            // A blank path never matches anything, even another blank path. Trailing backslashes
            // and letter case are ignored, so "C:\App\" equals "c:\app".
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) { return false; }
            var normalizedLeft = Path.GetFullPath(left).TrimEnd('\\');
            return string.Equals(normalizedLeft, Path.GetFullPath(right).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        private static RawSecurityDescriptor ReadDescriptor(TaskRecord task)
        {
            if (task == null) { throw new ArgumentNullException("task"); }
            // A read error recorded on the task is rethrown as-is, so callers see the original
            // failure instead of an empty-descriptor error.
            if (task.SecurityReadError != null) { throw task.SecurityReadError; }
            if (string.IsNullOrWhiteSpace(task.Sddl)) { throw new TaskSecurityException("Windows returned an empty RENDAREN task security descriptor."); }
            return new RawSecurityDescriptor(task.Sddl);
        }

        /// <summary>
        /// Requires an exact descriptor: owner and group both Administrators, a protected DACL, and
        /// exactly three plain allow ACEs with no inheritance flags. SYSTEM and Administrators each
        /// get one fixed mask, and the task principal gets another.
        /// </summary>
        public void AssertExactSecurity(TaskRecord task)
        {
            var descriptor = ReadDescriptor(task);
            if (descriptor.Owner == null || descriptor.Owner.Value != "S-1-5-32-544" || descriptor.Group == null || descriptor.Group.Value != "S-1-5-32-544" || (descriptor.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 || descriptor.DiscretionaryAcl == null || descriptor.DiscretionaryAcl.Count != 3) { throw new TaskSecurityException("The RENDAREN launch task does not have the required protected administrator-owned DACL."); }
            var remaining = new Dictionary<string, int>(StringComparer.Ordinal) { { "S-1-5-18", 2032127 }, { "S-1-5-32-544", 2032127 } };
            var expectedUser = NormalizeSid(task.PrincipalUserId);
            // If the principal were SYSTEM or Administrators, its entry would collide with a fixed
            // entry and the three-ACE count could not hold.
            if (remaining.ContainsKey(expectedUser)) { throw new TaskSecurityException("The RENDAREN task principal is not an interactive user SID."); }
            remaining.Add(expectedUser, 1179785);
            foreach (var genericAce in descriptor.DiscretionaryAcl)
            {
                var ace = genericAce as CommonAce;
                if (ace == null || ace.IsCallback || ace.AceQualifier != AceQualifier.AccessAllowed || ace.AceFlags != AceFlags.None) { throw new TaskSecurityException("The RENDAREN launch task DACL contains an unexpected ACE."); }
                int expectedMask;
                if (!remaining.TryGetValue(ace.SecurityIdentifier.Value, out expectedMask) || ace.AccessMask != expectedMask) { throw new TaskSecurityException("The RENDAREN launch task DACL grants unexpected access."); }
                // Removing each matched SID makes a duplicate ACE for the same SID fail on its
                // second lookup, even when the masks are equal.
                remaining.Remove(ace.SecurityIdentifier.Value);
            }
            if (remaining.Count != 0) { throw new TaskSecurityException("The RENDAREN launch task DACL is missing a required ACE."); }
        }

        /// <summary>
        /// Looser than AssertExactSecurity because it applies to a prior task that is about to be
        /// deleted. Group, protection flag and ACE count are not checked. Only allow ACEs that give
        /// a non-administrator any bit of the mutating mask are refused.
        /// </summary>
        public void AssertRemovalSecurity(TaskRecord task)
        {
            var descriptor = ReadDescriptor(task);
            if (descriptor.Owner == null || !IsAdministratorSid(descriptor.Owner.Value) || (descriptor.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || descriptor.DiscretionaryAcl == null) { throw new TaskSecurityException("The prior RENDAREN task must have an administrator or SYSTEM owner and an explicit DACL before removal."); }
            foreach (var genericAce in descriptor.DiscretionaryAcl)
            {
                var ace = genericAce as CommonAce;
                if (ace == null || ace.IsCallback) { throw new TaskSecurityException("The prior RENDAREN task DACL contains an unsupported ACE."); }
                // Deny ACEs can only remove access, so they are skipped.
                if (ace.AceQualifier == AceQualifier.AccessDenied) { continue; }
                if (ace.AceQualifier != AceQualifier.AccessAllowed) { throw new TaskSecurityException("The prior RENDAREN task DACL contains an unexpected ACE."); }
                var mutating = 0x5FEDFF56;
                if (!IsAdministratorSid(ace.SecurityIdentifier.Value) && (ace.AccessMask & mutating) != 0) { throw new TaskSecurityException("The prior RENDAREN task grants non-administrative modification rights; refusing removal."); }
            }
        }

        private static bool IsAdministratorSid(string sid) { return sid == "S-1-5-32-544" || sid == "S-1-5-18"; }

        /// <summary>
        /// Uses the stricter mask that applies to the install root and the executable.
        /// </summary>
        public static void AssertProtectedPathAcl(string sddl, bool checkInheritedChildren)
        {
            AssertPathAcl(sddl, checkInheritedChildren, 0x500D0156u);
        }

        /// <summary>
        /// Owner must be Administrators, SYSTEM or TrustedInstaller, and the DACL must be present.
        /// Deny ACEs are skipped. An allow ACE fails when it gives an untrusted SID any bit of
        /// dangerousMask.
        /// </summary>
        private static void AssertPathAcl(string sddl, bool checkInheritedChildren, uint dangerousMask)
        {
            var descriptor = new RawSecurityDescriptor(sddl);
            if (descriptor.Owner == null || !IsTrustedPathSid(descriptor.Owner.Value) || (descriptor.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || descriptor.DiscretionaryAcl == null) { throw new InvalidOperationException("A RENDAREN launch path does not have a trusted owner and DACL."); }
            foreach (var genericAce in descriptor.DiscretionaryAcl)
            {
                var ace = genericAce as CommonAce;
                if (ace == null || ace.IsCallback) { throw new InvalidOperationException("A RENDAREN launch path contains an unsupported ACE."); }
                if (ace.AceQualifier != AceQualifier.AccessAllowed) { continue; }
                var inherited = (ace.AceFlags & AceFlags.InheritOnly) != 0;
                // Despite its name, `inherited` tracks the InheritOnly flag. Such ACEs do not
                // apply to the object itself, so they are only examined when
                // checkInheritedChildren is set.
                if (!(checkInheritedChildren || !inherited)) { continue; }
                // An inherit-only CREATOR OWNER ACE is skipped; on child objects it is replaced by
                // the child's owner, and that owner is checked separately.
                if (ace.SecurityIdentifier.Value == "S-1-3-0" && inherited) { continue; }
                if (!IsTrustedPathSid(ace.SecurityIdentifier.Value) && (ace.AccessMask & (int)dangerousMask) != 0) { throw new InvalidOperationException("A RENDAREN launch path is writable by a non-administrator principal."); }
            }
        }

        private static bool IsTrustedPathSid(string sid)
        {
            return IsAdministratorSid(sid) || sid == TrustedInstallerSid;
        }

        /// <summary>
        /// Accepts an older direct task only if its paths are already canonical and the executable
        /// sits directly in a folder named "RENDAREN". The returned spec copies the task's own
        /// values rather than request values. When requireExecutableAbsent is true, a target that
        /// still exists fails the check.
        /// </summary>
        public TaskActionSpec CompatiblePriorDirect(TaskRecord task, bool requireExecutableAbsent)
        {
            AssertCurrentShape(task);
            var executable = NormalizeLocalPath(task.Path, true);
            var root = NormalizeLocalPath(task.WorkingDirectory, true);
            if (Path.GetFileName(executable) != "RENDAREN.exe" || Path.GetFileName(root) != "RENDAREN" || !SamePath(Path.GetDirectoryName(executable), root) || task.Arguments != "--elevated-launch-v1" || task.Description != "LANMEVIA RENDAREN elevated desktop launch v1") { throw new InvalidOperationException("The prior task is not a compatible RENDAREN direct launch definition."); }
            if (requireExecutableAbsent && platform.PathExists(executable)) { throw new InvalidOperationException("The prior RENDAREN direct task target still exists."); }
            return new TaskActionSpec { Path = executable, WorkingDirectory = root, Arguments = task.Arguments, Description = task.Description };
        }

        /// <summary>
        /// Compares with ordinal string equality, so even a change in letter case between the
        /// recorded expectation and the current task counts as a change. Ownership and permissions
        /// are then checked with the removal rules.
        /// </summary>
        public void AssertRecoverableTask(TaskRecord task, TaskActionSpec expectedAction, string expectedSid)
        {
            var prior = CompatiblePriorDirect(task, false);
            if (expectedAction == null || prior.Path != expectedAction.Path || prior.WorkingDirectory != expectedAction.WorkingDirectory || prior.Arguments != expectedAction.Arguments || prior.Description != expectedAction.Description) { throw new InvalidOperationException("The RENDAREN task changed during recovery."); }
            AssertPrincipal(task, expectedSid);
            AssertRemovalSecurity(task);
        }

        /// <summary>
        /// Accepts only drive-letter paths below the drive root. "C:\" normalizes to "C:", whose
        /// root "C:" fails the root regex and is rejected. Any colon after the drive letter is
        /// refused. With requireCanonical, "C:\a\..\b" normalizes to "C:\b", which differs from the
        /// input and throws.
        /// </summary>
        private static string NormalizeLocalPath(string path, bool requireCanonical)
        {
            if (string.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"^[A-Za-z]:\\", RegexOptions.CultureInvariant) || path.StartsWith(@"\", StringComparison.Ordinal)) { throw new InvalidOperationException("The RENDAREN task requires a canonical local drive path."); }
            var normalized = Path.GetFullPath(path).TrimEnd('\\');
            var drive = Path.GetPathRoot(normalized);
            if (!Regex.IsMatch(drive ?? "", @"^[A-Za-z]:\\$", RegexOptions.CultureInvariant) || normalized.Length <= drive.TrimEnd('\\').Length || normalized.Substring(2).IndexOf(':') >= 0) { throw new InvalidOperationException("The RENDAREN task requires a non-root local drive path."); }
            if (requireCanonical && !string.Equals(path.TrimEnd('\\'), normalized, StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException("The prior RENDAREN task path is ambiguous."); }
            var suffix = normalized.Substring(drive.Length);
            foreach (var segment in suffix.Split('\\'))
            {
                // Segments ending in a space or a dot are rejected, for example "C:\App.\x".
                if (segment.EndsWith(" ", StringComparison.Ordinal) || segment.EndsWith(".", StringComparison.Ordinal)) { throw new InvalidOperationException("The RENDAREN task path has an ambiguous component."); }
            }
            return normalized;
        }

        /// <summary>
        /// Validates a legacy broker task whose action is a PowerShell -EncodedCommand. The
        /// arguments decode to UTF-16 loader text containing quoted metadata and a payload. The
        /// payload is deflated UTF-8 script. Root, generation and SID are checked in both the
        /// metadata and the script. Both the loader and the script are then hashed with those
        /// values swapped for placeholders, so only the bound values may differ from the known
        /// templates.
        /// </summary>
        public TaskActionSpec AssertLegacyBroker(TaskRecord task, TaskRequest request, string expectedSid)
        {
            AssertCurrentShape(task);
            if (request == null) { throw new ArgumentNullException("request"); }
            var root = NormalizeLocalPath(request.InstallRoot, false);
            var generation = request.RuntimeGeneration;
            // The generation must be an uppercase GUID in braces, because it is compared as base64
            // of its exact text.
            if (!Regex.IsMatch(generation ?? "", @"^\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\}$", RegexOptions.CultureInvariant)) { throw new InvalidOperationException("The legacy RENDAREN broker generation is not canonical."); }
            var expected = NormalizeSid(expectedSid);
            var windows = Path.GetFullPath(platform.WindowsDirectory);
            var system32 = Path.Combine(windows, "System32");
            var powerShell = Path.Combine(system32, "WindowsPowerShell\\v1.0\\powershell.exe");
            // The 32000 bound applies to the executable path, a separating space and the arguments
            // together.
            if (!SamePath(task.Path, powerShell) || !SamePath(task.WorkingDirectory, system32) || task.Description != "LANMEVIA RENDAREN protected runtime broker v1" || task.Arguments == null || !task.Arguments.StartsWith(BrokerPrefix, StringComparison.Ordinal) || task.Arguments.Length > MaximumBrokerCharacters || powerShell.Length + 1 + task.Arguments.Length > 32000) { throw new InvalidOperationException("The legacy RENDAREN broker action identity does not match."); }
            var encoded = task.Arguments.Substring(BrokerPrefix.Length);
            var utf16 = DecodeCanonicalBase64(encoded);
            var inputText = StrictUtf16.GetString(utf16);
            var metadataPrefix = "$m='";
            if (!inputText.StartsWith(metadataPrefix, StringComparison.Ordinal)) { throw new InvalidOperationException("The legacy RENDAREN broker loader prefix does not match."); }
            // The metadata ends at the first "';$z='" after the prefix, and the payload ends at
            // the next "';". Whatever follows is the loader's fixed tail.
            var metadataEnd = inputText.IndexOf("';$z='", metadataPrefix.Length, StringComparison.Ordinal);
            if (metadataEnd < 0) { throw new InvalidOperationException("The legacy RENDAREN broker metadata is missing."); }
            var metadataText = inputText.Substring(metadataPrefix.Length, metadataEnd - metadataPrefix.Length);
            var payloadPrefix = "';$z='";
            var payloadStart = metadataEnd + payloadPrefix.Length;
            var payloadEnd = inputText.IndexOf("';" , payloadStart, StringComparison.Ordinal);
            if (payloadEnd < 0) { throw new InvalidOperationException("The legacy RENDAREN broker payload is missing."); }
            var payload = inputText.Substring(payloadStart, payloadEnd - payloadStart);
            // Rebuilds the loader with placeholders instead of metadata and payload. CRLF is
            // normalized before hashing, so line-ending differences do not change the hash.
            var template = "$m='__METADATA__';$z='__PAYLOAD__" + inputText.Substring(payloadEnd);
            if (Sha256(StrictUtf8.GetBytes(NormalizeLineEndings(template))) != BrokerLoaderHash) { throw new InvalidOperationException("The legacy RENDAREN broker loader template is not recognized."); }
            var fields = metadataText.Split('|');
            // Six pipe-separated fields: a fixed tag, base64 of root, generation and SID, a
            // literal "0", and the payload's uppercase SHA-256.
            if (fields.Length != 6 || fields[0] != "CPSBROKER1" || fields[1] != Base64(root) || fields[2] != Base64(generation) || fields[3] != Base64(expected) || fields[4] != "0" || !Regex.IsMatch(fields[5], "^[0-9A-F]{64}$", RegexOptions.CultureInvariant)) { throw new InvalidOperationException("The legacy RENDAREN broker root, generation, or SID does not match."); }
            var payloadBytes = InflateBounded(DecodeCanonicalBase64(payload));
            if (Sha256(payloadBytes) != fields[5]) { throw new InvalidOperationException("The legacy RENDAREN broker payload hash does not match."); }
            var scriptText = NormalizeLineEndings(StrictUtf8.GetString(payloadBytes));
            var lines = scriptText.Split('\n');
            if (lines.Length < 8 || lines[0] != "Set-StrictMode -Version Latest" || lines[1] != "$ErrorActionPreference=\"Stop\"" || lines[2] != DynamicLine("root", Base64(root)) || lines[3] != DynamicLine("generation", Base64(generation)) || lines[4] != DynamicLine("expectedSid", Base64(expected)) || lines[5] != DynamicLine("markerName", Base64(MarkerName)) || lines[6] != "$validationOnly=$false") { throw new InvalidOperationException("The legacy RENDAREN broker payload bindings do not match."); }
            lines[2] = DynamicLine("root", "__ROOT_B64__");
            lines[3] = DynamicLine("generation", "__GEN_B64__");
            lines[4] = DynamicLine("expectedSid", "__SID_B64__");
            lines[5] = DynamicLine("markerName", "__MARKER_B64__");
            lines[6] = "$validationOnly=__VALIDATION_ONLY__";
            // Lines are rejoined with LF after the earlier CRLF normalization, so the hash is
            // computed over LF-only text.
            if (Sha256(StrictUtf8.GetBytes(string.Join("\n", lines))) != BrokerTemplateHash) { throw new InvalidOperationException("The legacy RENDAREN broker payload template is not recognized."); }
            var action = new TaskActionSpec { Path = powerShell, WorkingDirectory = system32, Arguments = task.Arguments, Description = "LANMEVIA RENDAREN protected runtime broker v1" };
            // The final full-task check reuses the exact-task rules with the broker action, so
            // principal and settings are enforced too.
            AssertExactTask(task, action, expected);
            return action;
        }

        /// <summary>
        /// Produces the exact PowerShell assignment text that the broker script uses to decode a
        /// base64 UTF-8 value.
        /// </summary>
        private static string DynamicLine(string variable, string encoded)
        {
            return "$" + variable + "=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String(\"" + encoded + "\"))";
        }

        private static string Base64(string value) { return Convert.ToBase64String(StrictUtf8.GetBytes(value)); }
        private static string NormalizeLineEndings(string value) { return value.Replace("\r\n", "\n"); }

        /// <summary>
        /// Decoding and then re-encoding must reproduce the input. Whitespace or other alternate
        /// spellings of the same bytes are refused, because the decoder accepts them silently.
        /// </summary>
        private static byte[] DecodeCanonicalBase64(string text)
        {
            var bytes = Convert.FromBase64String(text);
            if (Convert.ToBase64String(bytes) != text) { throw new InvalidOperationException("The legacy RENDAREN broker base64 is not canonical."); }
            return bytes;
        }

        private static string Sha256(byte[] bytes)
        {
            // Uppercase hex with dashes removed, 64 characters for SHA-256.
            using (var sha256 = SHA256.Create()) { return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", ""); }
        }

        private static byte[] InflateBounded(byte[] compressed)
        {
            using (var input = new MemoryStream(compressed, false))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[4096];
                int read;
                while ((read = deflate.Read(buffer, 0, buffer.Length)) != 0)
                {
                    // Checked before each write, so a payload of exactly 65536 bytes passes, and
                    // one byte more throws without buffering the excess.
                    if (output.Length + read > MaximumInflatedBrokerBytes) { throw new InvalidOperationException("The legacy RENDAREN broker payload exceeds the bounded validation limit."); }
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }
    }
}
