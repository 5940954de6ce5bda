using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Backends;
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
    /// These are Hyper-V EnabledState codes. 2 and 3 are standard CIM values, and values from 32768
    /// up are specific to Hyper-V. The enum is ushort to match the CIM uint16.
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
    /// These values are sent as numbers, so renumbering them changes the compaction mode Hyper-V
    /// performs.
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
        IdentityReference GetVMIdentity(string vmID);
    }

    [ImplementedBy(typeof(VHDACLManager))]
    public interface IVHDACLManager
    {
        void SetVHDACLs(string path, string vmID);
    }
}
