/*
 * Replaces the access rules of a VM disk file. Local system and the current user get full control,
 * and the VM's own account gets data, attribute and read-permission rights. Inheritance is cut off
 * and every existing rule read from the file is removed before the three rules are added. Nothing
 * reaches the file until the security object is written back at the end.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Docker.Backend.HyperV
{
    public class VHDACLManager : IVHDACLManager
    {
        private readonly IHyperVSIDResolver _hyperVSIDResolver;

        public VHDACLManager(IHyperVSIDResolver hyperVSIDResolver)
        {
            _hyperVSIDResolver = hyperVSIDResolver;
        }

        public void SetVHDACLs(string path, string vmID)
        {
            var vmIdentity = _hyperVSIDResolver.GetVMIdentity(vmID);
            var fSecurity = File.GetAccessControl(path);
            
            // Remove ACL inheritance
            fSecurity.SetAccessRuleProtection(true, false);
            
            // Rules are read with SIDs as identities, both explicit and inherited ones.
            var rules = fSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));

            // Disable access to all previously set identities before we (and the inheritance) touched it
            foreach (FileSystemAccessRule rule in rules)
            {
                fSecurity.RemoveAccessRule(rule);
            }
            
            // Local system keeps full control of the file.
            fSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            
            // The user running this process keeps full control, so it can later delete or change
            // the file.
            fSecurity.AddAccessRule(new FileSystemAccessRule(
                WindowsIdentity.GetCurrent().User,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            
            // The VM can read and write data and attributes and read the permissions, but gets no
            // right to delete the file or change its permissions or owner.
            fSecurity.AddAccessRule(new FileSystemAccessRule(
                    vmIdentity,
                    FileSystemRights.ReadData | FileSystemRights.WriteData |
                      FileSystemRights.AppendData |
                      FileSystemRights.ReadExtendedAttributes |
                      FileSystemRights.WriteExtendedAttributes |
                      FileSystemRights.ExecuteFile |
                      FileSystemRights.ReadAttributes |
                      FileSystemRights.WriteAttributes |
                      FileSystemRights.ReadPermissions,
                     AccessControlType.Allow));
            
            // Only this call applies the changes built up above.
            File.SetAccessControl(path, fSecurity);
        }
    }
}
