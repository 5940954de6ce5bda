using System.Management.Infrastructure;
using System.Security.Principal;
using System.Threading.Tasks;
using Docker.Backend.Utils;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.IO;
using Docker.Core.Logging;
using SimCim.Root.StandardCimV2;
using SimCim.Root.Virtualization.V2;

namespace Docker.Backend {
    [ImplementedBy(typeof(HyperVInfrastructure))]
    public interface IHyperVInfrastructure {
        Task StartVMAsync();

        Task StopVMAsync(bool turnOff);

        /// <exception cref="DockerException" />
        Task CreateOrConfigureDockerVMAsync(VMCreationOptions options);

        /// <summary>
        /// removeSwitch chooses whether the VM's switch is removed along with the VM.
        /// </summary>
        Task RemoveVMAsync(bool removeSwitch);

        Task CreateVHDXAsync(string path, ulong size);

        Task ResizeVHDAsync(string path, ulong newSize);

        Task CompactVHDAsync(CompactVHDMode mode);

        /// <exception cref="DockerException" />
        MsvmVirtualHardDiskSettingData GetVhdSettingData(string path);

        string GetVMID();
    }

    [ImplementedBy(typeof(VHDACLManager))]
    public interface IVHDACLManager {
        /// <summary>
        /// Grants full access to the VHD for the specified VM and service accounts
        /// </summary>
        /// <param name="path">The path to the VHDX</param>
        /// <param name="vmID">The VM ID of the Windows VM</param>
        void SetVHDACLs(string path, string vmID);
    }

    [ImplementedBy(typeof(HyperVSIDResolver))]
    public interface IHyperVSIDResolver {
        /// <summary>
        /// Gets the IdentityReference for the specified hyperv VM
        /// </summary>
        /// <param name="vmID">The VM ID of the Windows VM</param>
        IdentityReference GetVMIdentity(string vmID);
    }

    /// <summary>
    /// Members take the values 0 to 4 in declaration order. Inserting or reordering one changes the
    /// number every later member carries.
    /// </summary>
    public enum CompactVHDMode : ushort
    {
        Full,
        Quick,
        Retrim,
        Pretrimmed,
        Prezeroed
    }

    /// <summary>
    /// The values are explicit and not contiguous, with gaps at 32771, 32772 and so on. A raw state
    /// code maps onto a member by number, so keep every value as written.
    /// </summary>
    public enum VMStatus : ushort
    {
        Unknown = 0,
        Running = 2,
        Stopped = 3,
        Paused = 32768, // 0x8000
        Suspended = 32769, // 0x8001
        Starting = 32770, // 0x8002
        Saving = 32773, // 0x8005
        Stopping = 32774, // 0x8006
        Pausing = 32776, // 0x8008
        Resuming = 32777, // 0x8009
        ForceShutdown = 32781
    }
}
