/*
 * Hardens one folder's access list. It first turns the inherited rules into explicit ones, then
 * strips the write-type rights from three broad groups.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Docker.Backend.Utils
{
    public static class PermissionUtils
    {
        private const FileSystemRights WriteRights = FileSystemRights.Write | FileSystemRights.Modify |
            FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions |
            FileSystemRights.TakeOwnership;

        /// <summary>
        /// Stops the folder inheriting its parent's rules (keeping them as its own), then takes the
        /// write rights away from everyone, the users and the authenticated users.
        /// </summary>
        public static void RemoveGlobalWrite(string folder)
        {
            var security = Directory.GetAccessControl(folder);
            security.SetAccessRuleProtection(true, true);
            // The ACL is saved and read again so the now-explicit rules are present when they are
            // edited. RemoveAccessRule does not touch inherited rules, so without this step
            // nothing would be removed from them.
            Directory.SetAccessControl(folder, security);

            security = Directory.GetAccessControl(folder);
            foreach (var sid in new[] { WellKnownSidType.WorldSid, WellKnownSidType.BuiltinUsersSid, WellKnownSidType.AuthenticatedUserSid })
            {
                var identity = new SecurityIdentifier(sid, null);
                // RemoveAccessRule only affects rules whose inheritance flags match. It therefore
                // runs once for rules that reach subfolders and files, and once for rules on the
                // folder alone.
                security.RemoveAccessRule(new FileSystemAccessRule(identity, WriteRights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                security.RemoveAccessRule(new FileSystemAccessRule(identity, WriteRights, AccessControlType.Allow));
            }
            Directory.SetAccessControl(folder, security);
        }
    }
}
