/*
 * Exposes the Docker engine's Hyper-V VM through IHyperV. HyperV checks that Hyper-V can run a VM
 * here and forwards start, create or configure, stop, destroy and ID lookups to an
 * IHyperVInfrastructure. When creating, it turns the caller's sizes and data folder into
 * VMCreationOptions: the disk file sits in the data folder and the ISO comes from the resources
 * path. The file also declares the VM status and disk compaction enums, plus the contracts for the
 * infrastructure, for resolving a VM's Windows identity and for setting disk ACLs, each bound
 * through ImplementedBy.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Di;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using SimCim.Core;
using SimCim.Root.Virtualization.V2;
using SimCim.Root.StandardCimV2;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;

namespace Docker.Backend.HyperV
{
    [ImplementedBy(typeof(HyperV))]
    public interface IHyperV
    {
        CheckVirtualizationResult CheckHyperVState();

        Task StartAsync(CancellationToken cancellationToken);

        Task CreateOrConfigureAsync(string dataFolder, int cpus, int memoryMiB, int diskSizeMiB);

        Task StopAsync();

        Task DestroyAsync(bool keepVolume, string dataFolder);

        string GetVMID();
    }

    /// <summary>
    /// The Linux VM of the Docker engine, with its disk in its data folder and the ISO of the
    /// resources.
    /// </summary>
    public class HyperV : IHyperV
    {
        private readonly IHyperVInfrastructure _infrastructure;
        private readonly IInfrastructureObjectScopeProvider _scopeProvider;

        public HyperV(IHyperVInfrastructure infrastructure, IInfrastructureObjectScopeProvider scopeProvider)
        {
            _infrastructure = infrastructure;
            _scopeProvider = scopeProvider;
        }

        /// <exception cref="DockerException">Hyper-V can't run a VM here.</exception>
        public CheckVirtualizationResult CheckHyperVState()
        {
            // The first check runs in the virtualization namespace: no
            // Msvm_VirtualSystemManagementService instance means the management service is not
            // available.
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            {
                if (!scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Any())
                {
                    throw new DockerException("Hyper-V's virtual machine management service is not running");
                }
            }
            using (var scope = _scopeProvider.CreateRootCimV2())
            {
                // Fails if any computer system reports HypervisorPresent as anything but true, a
                // null value included.
                if (scope.EnumerateInstances<SimCim.Root.V2.Win32ComputerSystem>().Any(s => s.HypervisorPresent != true))
                {
                    throw new DockerException("The hypervisor is not running: virtualization must be enabled in the firmware");
                }
                // The result carries the total of logical processors across all processor
                // instances, cast to int.
                return new CheckVirtualizationResult
                {
                    LogicalProcessors = (int)scope.EnumerateInstances<SimCim.Root.V2.Win32Processor>().Sum(p => p.NumberOfLogicalProcessors.Value)
                };
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The token is checked once here and is not passed on to the infrastructure.
            cancellationToken.ThrowIfCancellationRequested();
            return _infrastructure.StartVMAsync();
        }

        public async Task CreateOrConfigureAsync(string dataFolder, int cpus, int memoryMiB, int diskSizeMiB)
        {
            // A null data folder falls back to the default, and the directory is created before
            // the disk path is built from it.
            dataFolder = Paths.EnsureDirectoryIsCreated(dataFolder ?? Paths.DefaultVmDataFolder);
            await _infrastructure.CreateOrConfigureDockerVMAsync(new VMCreationOptions
            {
                CPUs = cpus,
                MemoryMB = memoryMiB,
                VHDPath = Path.Combine(dataFolder, DiskPathHelper.VhdxName),
                VHDSize = (ulong)diskSizeMiB * 1024 * 1024,
                DockerDesktopISO = Path.Combine(Paths.ResourcesPath, "docker-desktop.iso")
            });
        }

        public Task StopAsync()
        {
            // Passes turnOff as false.
            return _infrastructure.StopVMAsync(false);
        }

        /// <summary>
        /// Removes the VM and its switch, and the disk unless it is kept.
        /// </summary>
        public async Task DestroyAsync(bool keepVolume, string dataFolder)
        {
            // The VM is removed along with its switch before the disk file is touched.
            await _infrastructure.RemoveVMAsync(true);
            if (!keepVolume)
            {
                // The disk path is rebuilt exactly as at creation, so dataFolder must be the one
                // given to CreateOrConfigureAsync for the right file to go; deleting an absent
                // file does not throw.
                File.Delete(Path.Combine(dataFolder ?? Paths.DefaultVmDataFolder, DiskPathHelper.VhdxName));
            }
        }

        public string GetVMID()
        {
            return _infrastructure.GetVMID();
        }
    }

    /// <summary>
    /// The explicit values are not contiguous, so members must keep their numbers; a code outside
    /// this list has no name.
    /// </summary>
    public enum VMStatus : ushort
    {
        Unknown = 0,
        Running = 2,
        Stopped = 3,
        Paused = 32768,
        Suspended = 32769,
        Starting = 32770,
        Saving = 32773,
        Stopping = 32774,
        Pausing = 32776,
        Resuming = 32777,
        ForceShutdown = 32781,
    }

    /// <summary>
    /// Modes for CompactVHDAsync.
    /// </summary>
    public enum CompactVHDMode : ushort
    {
        Full = 0,
        Quick = 1,
        Retrim = 2,
        Pretrimmed = 3,
        Prezeroed = 4
    }

    [ImplementedBy(typeof(HyperVInfrastructure))]
    public interface IHyperVInfrastructure
    {
        Task CompactVHDAsync(CompactVHDMode mode);

        Task CreateOrConfigureDockerVMAsync(VMCreationOptions options);

        Task CreateVHDXAsync(string path, ulong size);

        MsvmVirtualHardDiskSettingData GetVhdSettingData(string path);

        Task RemoveVMAsync(bool removeSwitch);

        Task ResizeVHDAsync(string path, ulong newSize);

        Task StartVMAsync();

        Task StopVMAsync(bool turnOff);

        string GetVMID();
    }

    [ImplementedBy(typeof(HyperVSIDResolver))]
    public interface IHyperVSIDResolver
    {
        /// <summary>
        /// Returns the Windows identity of the VM with the given ID, used when granting it access
        /// to files.
        /// </summary>
        IdentityReference GetVMIdentity(string vmID);
    }

    [ImplementedBy(typeof(VHDACLManager))]
    public interface IVHDACLManager
    {
        /// <summary>
        /// Sets the access rules of the disk file at path so the VM with vmID can use it.
        /// </summary>
        void SetVHDACLs(string path, string vmID);
    }
}
