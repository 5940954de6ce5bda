/*
 * Finds the security identifier of the local docker-users group each time Sid is read, through the
 * Win32 LookupAccountName on the local machine. When the name can't be resolved, it throws a
 * Win32Exception carrying the system error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(DockerUsersGroup))]
    public interface IDockerUsersGroup
    {
        SecurityIdentifier Sid { get; }
    }

    /// <summary>
    /// The local group whose members may use the service's pipe.
    /// </summary>
    public class DockerUsersGroup : IDockerUsersGroup
    {
        public const string Name = "docker-users";

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after the call returns
        /// false.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] sid, ref uint cbSid,
            StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out int peUse);

        public SecurityIdentifier Sid
        {
            get
            {
                // A buffer of SecurityIdentifier.MaxBinaryLength bytes holds any SID, so the call
                // never has to be repeated with a larger size.
                var sid = new byte[SecurityIdentifier.MaxBinaryLength];
                var sidLength = (uint)sid.Length;
                // The domain buffer holds 256 characters, and its length is passed in characters.
                var domain = new StringBuilder(256);
                var domainLength = (uint)domain.Capacity;
                if (!LookupAccountName(null, Name, sid, ref sidLength, domain, ref domainLength, out _))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"The group {Name} can't be found");
                }
                // The SID starts at offset 0 of the buffer.
                return new SecurityIdentifier(sid, 0);
            }
        }
    }
}
