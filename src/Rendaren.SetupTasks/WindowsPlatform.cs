/*
 * Answers TaskSecurity's questions with Windows APIs. Remote Desktop Services session queries give
 * the installer session's user and domain, NetUserGetLocalGroups checks that account's local
 * groups, and the .NET file APIs test paths and read their security descriptors as SDDL. Failures
 * of the session and group queries and of name translation surface as exceptions.
 * GetInteractiveAdministrator returns null only for an empty user name or a non-administrator.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Rendaren.SetupTasks
{
    /// <summary>
    /// Answers TaskSecurity's questions from Windows: the installer session's interactive user,
    /// file presence and path security descriptors.
    /// </summary>
    public sealed class WindowsPlatform : ITaskSecurityPlatform
    {
        /// <summary>
        /// These are the WTS_INFO_CLASS values WTSUserName and WTSDomainName.
        /// </summary>
        private const int WtsUserName = 5;
        private const int WtsDomainName = 7;
        private const int LocalGroupIncludeIndirect = 1;
        /// <summary>
        /// MAX_PREFERRED_LENGTH lets the API allocate room for every entry, so read covers all
        /// groups.
        /// </summary>
        private const int MaximumPreferredLength = -1;
        private const AccessControlSections PathSections = AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access;

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserGetLocalGroups(string server, string user, int level, int flags, out IntPtr buffer, int preferredLength, out int read, out int total);
        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        public TaskIdentity GetInteractiveAdministrator(int sessionId)
        {
            var user = SessionText(sessionId, WtsUserName);
            // A session with nobody logged on gives an empty user name.
            if (string.IsNullOrEmpty(user)) { return null; }
            var domain = SessionText(sessionId, WtsDomainName);
            var account = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            // The SID is resolved before the administrator check, so an unmappable account throws
            // even when it would not qualify.
            var sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
            return IsAdministrator(account) ? new TaskIdentity { Sid = sid.Value, Account = account } : null;
        }

        public bool IsExecutablePresent(string path)
        {
            return File.Exists(path);
        }

        public bool PathExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        public string ReadPathSecurity(string path, bool directory)
        {
            // Only owner, group and DACL are read. The SACL is never requested, which would need
            // extra privilege.
            FileSystemSecurity security = directory ? (FileSystemSecurity)Directory.GetAccessControl(path, PathSections) : File.GetAccessControl(path, PathSections);
            return security.GetSecurityDescriptorSddlForm(PathSections);
        }

        public string WindowsDirectory
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); }
        }

        private static string SessionText(int sessionId, int infoClass)
        {
            IntPtr buffer; int bytes;
            // A server handle of zero means the local machine.
            if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out buffer, out bytes)) { throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
            // The buffer is freed even if the string conversion throws.
            try { return Marshal.PtrToStringUni(buffer); }
            finally { WTSFreeMemory(buffer); }
        }

        /// <summary>
        /// True when the account belongs, directly or through a group, to the local Administrators
        /// group; group names are localized, so each one is compared by its SID.
        /// </summary>
        private static bool IsAdministrator(string account)
        {
            IntPtr buffer; int read, total;
            // Level 0 returns an array of name pointers, so entry i lies at offset i *
            // IntPtr.Size.
            var status = NetUserGetLocalGroups(null, account, 0, LocalGroupIncludeIndirect, out buffer, MaximumPreferredLength, out read, out total);
            if (status != 0) { throw new System.ComponentModel.Win32Exception(status); }
            try
            {
                var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                for (var index = 0; index < read; index++)
                {
                    var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, index * IntPtr.Size));
                    // Each group name is mapped to its SID and compared with the well-known
                    // S-1-5-32-544.
                    if (new NTAccount(name).Translate(typeof(SecurityIdentifier)).Equals(administrators)) { return true; }
                }
                return false;
            }
            finally { NetApiBufferFree(buffer); }
        }
    }
}
