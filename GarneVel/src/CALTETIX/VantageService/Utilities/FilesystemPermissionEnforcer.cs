using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CALTETIX.VantageService.Utilities
{
    public static class FilesystemPermissionEnforcer
    {
        /// <summary>
        /// Makes the folder if needed and gives the local service account full control of it and
        /// of what it holds.
        /// </summary>
        public static void EnforcePermissionsForService(string folder)
        {
            var directory = Directory.CreateDirectory(folder);
            var security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
    }

    /// <summary>
    /// App imports this class statically but calls none of its members.
    /// </summary>
    public static class SettingsClientDeclaration
    {
    }
}
