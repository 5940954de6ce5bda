/*
 * Builds a VM's Windows account as its ID under NT VIRTUAL MACHINE.
 */
using System.Security.Principal;

namespace Docker.Backend.HyperV
{
    public class HyperVSIDResolver : IHyperVSIDResolver
    {
        public IdentityReference GetVMIdentity(string vmID)
        {
            return new NTAccount($"NT VIRTUAL MACHINE\\{vmID}");
        }
    }
}
