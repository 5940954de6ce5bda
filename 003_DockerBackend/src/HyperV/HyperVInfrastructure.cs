/*
 * Manages one Hyper-V virtual machine and its disks through the root/virtualization/v2 WMI
 * namespace. It creates the machine from default templates, brings its CPU, memory, drive and
 * network settings in line with requested options, and starts, stops, compacts or removes it.
 * Every public operation opens its own scope from the injected provider and disposes it on exit,
 * so CIM objects do not live across calls. Each Hyper-V method returns a code and possibly a job,
 * and every such call goes through HandleMaybeAsyncJob, which accepts immediate success, waits on
 * the job through a HyperVTaskMonitor, or throws. The VM is expected to have one SCSI controller
 * with two drives, the first carrying the VHD and the second the ISO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using Docker.Core;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using Microsoft.Management.Infrastructure.Serialization;
using SimCim.Core;
using SimCim.Root.Virtualization.V2;

namespace Docker.Backend.HyperV
{
    public class HyperVInfrastructure : IHyperVInfrastructure
    {
        /// <summary>
        /// Return codes of Hyper-V management methods as this class reads them: SuccessRetval means
        /// the call finished at once, AsyncRetval means a job was started and must be awaited, and
        /// HandleMaybeAsyncJob treats any other value as failure.
        /// </summary>
        private const uint SuccessRetval = 0;
        private const uint AsyncRetval = 4096;

        /// <summary>
        /// The JobState that HandleUpdatedJob accepts as success; an awaited job ending in any
        /// other state raises InvalidOperationException.
        /// </summary>
        private const ushort JobCompleted = 7;

        /// <summary>
        /// ConfigureVMAsync writes both values together, and only when the VM's
        /// AutomaticStartupAction differs from AutomaticStartupNothing, so a VM already set that
        /// way keeps whatever shutdown action it has.
        /// </summary>
        private const ushort AutomaticStartupNothing = 2;
        private const ushort AutomaticShutdownTurnOff = 2;

        /// <summary>
        /// ElementName used in every query for the VM; GetVMID and GetVMInfoAsync throw
        /// MultipleVMFoundException when more than one VM carries it.
        /// </summary>
        private const string VMName = "DockerDesktopVM";
        /// <summary>
        /// ElementName matched by RemoveSwitchAsync for both the virtual switches and the internal
        /// ethernet ports it cleans up.
        /// </summary>
        private const string SwitchName = "DockerNAT";

        private readonly ILogger _logger = new Logger(typeof(HyperVInfrastructure));

        /// <summary>
        /// Source of all scopes; methods create a scope per call and dispose it, and
        /// NormalizeDesiredCpus and RemoveSwitchAsync also open CimV2 and StandardCimV2 scopes from
        /// it.
        /// </summary>
        private readonly IInfrastructureObjectScopeProvider _scopeProvider;

        /// <summary>
        /// Used by ConfigureVMAsync to set access rights on the VHD file for the VM's ID once the
        /// file exists at the wanted size.
        /// </summary>
        private readonly IVHDACLManager _vhdACLManager;

        public HyperVInfrastructure(IInfrastructureObjectScopeProvider scopeProvider, IVHDACLManager vhdACLManager)
        {
            _scopeProvider = scopeProvider;
            _vhdACLManager = vhdACLManager;
        }

        /// <summary>
        /// Reads the stored settings of an existing VHD file. The service hands them back as an
        /// embedded-instance XML string, which is encoded to UTF-16 bytes, deserialized into a
        /// CimInstance using the namespace's class definitions, and wrapped by the mapper into the
        /// typed object. Only SuccessRetval is accepted: an AsyncRetval result throws like any
        /// other code, and the returned job is never awaited.
        /// </summary>
        public MsvmVirtualHardDiskSettingData GetVhdSettingData(string path)
        {
            using (var service = _scopeProvider.CreateRootVirtualizationV2())
            {
                var imageManagement = service.EnumerateInstances<MsvmImageManagementService>().First();
                var (retval, job, cimXml) = imageManagement.GetVirtualHardDiskSettingData(path);
                if (retval != SuccessRetval)
                {
                    throw new InvalidOperationException($"Operation failed with result {retval}");
                }

                using (var deserializer = CimDeserializer.Create("MI_XML", 0))
                {
                    // processed is passed by reference as the read position in the byte buffer, so
                    // it must start at zero.
                    uint processed = 0;
                    var settingData = deserializer.DeserializeInstance(
                        Encoding.Unicode.GetBytes(cimXml),
                        ref processed,
                        service.CimSession.EnumerateClasses("root/virtualization/v2"));
                    return (MsvmVirtualHardDiskSettingData)service.Mapper.Create(service, settingData);
                }

            }
        }

        /// <summary>
        /// Resizes the VHD at path to newSize through the image management service and waits for
        /// any job; ConfigureVMAsync only calls it when the requested size exceeds the disk's
        /// MaxInternalSize.
        /// </summary>
        public async Task ResizeVHDAsync(string path, ulong newSize)
        {
            
            using (IInfrastructureObjectScope scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var imageManagement = scope.EnumerateInstances<MsvmImageManagementService>().First();
                var (retval, job) = imageManagement.ResizeVirtualHardDisk(newSize, path);
                await HandleMaybeAsyncJob(monitor, retval, job);
            }
        }

        /// <summary>
        /// Makes sure the VM exists and matches options. If reading the current VM raises
        /// VMInvalidStateMustRecreateException, the VM and its switch are removed and vmInfo stays
        /// null, so a fresh VM is defined from templates; either way ConfigureVMAsync then applies
        /// the requested settings. Other exceptions from GetVMInfoAsync, such as
        /// MultipleVMFoundException or InvalidVMConfigurationException, propagate.
        /// </summary>
        public async Task CreateOrConfigureDockerVMAsync(VMCreationOptions options)
        {
            // This scope is passed to CreateDefaultVMAsync and ConfigureVMAsync, while
            // GetVMInfoAsync and RemoveVMAsync open scopes of their own.
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            {
                DockerVMInfo vmInfo = null;
                try
                {
                    vmInfo = await GetVMInfoAsync();
                }
                catch (VMInvalidStateMustRecreateException)
                {
                    await RemoveVMAsync(true);
                }

                if (vmInfo == null)
                {
                    vmInfo = await CreateDefaultVMAsync(scope);
                }

                await ConfigureVMAsync(scope, vmInfo, options);
            }
        }

        /// <summary>
        /// Returns the Name of the single VM whose ElementName is VMName, null when there is none,
        /// and throws MultipleVMFoundException when there are several.
        /// </summary>
        public string GetVMID()
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            {
                var vm = scope.QueryInstances<MsvmSummaryInformation>(
                    $"ElementName = '{VMName}'"
                ).ToList();
                if (vm.Count == 0)
                {
                    return null;
                }
                
                if(vm.Count > 1)
                {
                    throw new MultipleVMFoundException();
                }

                return vm[0].Name;
            }
        }

        /// <summary>
        /// Requests a state change for each computer system behind the VM's summary records and
        /// awaits each job before the next. With turnOff set, or when IsShutdownServiceRunning is
        /// false, the request is VMStatus.Stopped; otherwise it is VMStatus.ForceShutdown. No
        /// matching VM means no request is sent.
        /// </summary>
        public async Task StopVMAsync(bool turnOff)
        {
            using (IInfrastructureObjectScope scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var vm = scope.QueryInstances<MsvmSummaryInformation>(
                     $"ElementName = '{VMName}'"
                ).ToList();
                // Summary records are mapped back to their computer system objects through the
                // summary association, since RequestStateChange is called on the system.
                var systems = vm.SelectMany(s =>
                    scope.Associations().MsvmComputerSystemSummaryInformation.Antecedent(s));
                
                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();
                foreach (var system in systems)
                {
                    // Only running systems are sent a state change, so a VM that is already
                    // stopped or in another state is left alone. Unless turned off, a guest whose
                    // shutdown service runs is shut down.
                    if (system.EnabledState == (ushort)VMStatus.Running)
                    {
                        VMStatus desiredState = VMStatus.Stopped;
                        if (!turnOff && IsShutdownServiceRunning(system))
                        {
                            desiredState = VMStatus.ForceShutdown;
                        }

                        var (retval, job) = system.RequestStateChange((ushort)desiredState);
                        await HandleMaybeAsyncJob(monitor, retval, job);
                    }
                }
            }
        }

        /// <summary>
        /// Requests the Running state for each matching VM computer system that is not already
        /// running, awaiting each job in turn; with no matching VM nothing is sent.
        /// </summary>
        public async Task StartVMAsync()
        {
            using (IInfrastructureObjectScope scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var vm = scope.QueryInstances<MsvmSummaryInformation>(
                    $"ElementName = '{VMName}'"
                ).ToList();
                var systems = vm.SelectMany(s =>
                    scope.Associations().MsvmComputerSystemSummaryInformation.Antecedent(s));

                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();
                foreach (var system in systems)
                {
                    if (system.EnabledState != (ushort)VMStatus.Running)
                    {
                        VMStatus desiredState = VMStatus.Running;

                        var (retval, job) = system.RequestStateChange((ushort)desiredState);
                        await HandleMaybeAsyncJob(monitor, retval, job);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys every computer system behind summaries named VMName; a running one is first
        /// sent a Stopped request, and that job is awaited before DestroySystem is called. With
        /// removeSwitch set, the switch and the addresses on its internal ports are removed too,
        /// but any exception there is only logged as a warning, so the call still completes.
        /// </summary>
        public async Task RemoveVMAsync(bool removeSwitch)
        {
            _logger.Info($"Try to remove VM {VMName}");
            using (IInfrastructureObjectScope scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var vm = scope.QueryInstances<MsvmSummaryInformation>(
                    $"ElementName = '{VMName}'"
                ).ToList();
                var systems = vm.SelectMany(s =>
                    scope.Associations().MsvmComputerSystemSummaryInformation.Antecedent(s));

                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();
                foreach (var system in systems)
                {
                    uint retval;
                    CIMConcreteJob job;

                    // Force shutdown
                    if (system.EnabledState == (ushort)VMStatus.Running)
                    {
                        _logger.Info($"Force shutdown VM {VMName}");
                        (retval, job) = system.RequestStateChange((ushort) VMStatus.Stopped);
                        await HandleMaybeAsyncJob(monitor, retval, job);
                    }

                    // GetValueOrDefault turns a missing EnabledState into 0 before the cast, so
                    // this log line does not fail on a null state.
                    _logger.Info($"Destroy VM {VMName} with status: {(VMStatus)system.EnabledState.GetValueOrDefault()}");
                    (retval, job) = vmService.DestroySystem(system);
                    await HandleMaybeAsyncJob(monitor, retval, job);
                    _logger.Info($"VM {VMName} destroyed");
                }

                if (removeSwitch)
                {
                    try
                    {
                        await RemoveSwitchAsync(scope, monitor);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(
                            $"Exception while removing vm switch (swallowing as it does not affect operations): {ex}");
                    }
                }
            }
            _logger.Info($"Successfully remove VM {VMName}");
        }

        /// <summary>
        /// Compacts the VM's VHD with the given mode. If no VM exists or no VHD is attached it
        /// returns without acting; exceptions from GetVMInfoAsync, such as a broken drive layout,
        /// propagate.
        /// </summary>
        public async Task CompactVHDAsync(CompactVHDMode mode)
        {
            var vmInfo =  await GetVMInfoAsync();
            var vhdPath = vmInfo?.VHDPath;
            if (vhdPath == null)
            {
                return;
            }

            using (IInfrastructureObjectScope scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var imageManagement = scope.EnumerateInstances<MsvmImageManagementService>().First();
                var (retval, job) = imageManagement.CompactVirtualHardDisk((ushort) mode, vhdPath);

                await HandleMaybeAsyncJob(monitor, retval, job);
            }
        }

        /// <summary>
        /// Creates a dynamic VHDX with the given maximum internal size. A setting-data instance is
        /// built from the Msvm_VirtualHardDiskSettingData class, filled in, serialized to MI_XML,
        /// and the resulting string is passed to CreateVirtualHardDisk as the disk description.
        /// </summary>
        public async Task CreateVHDXAsync(string path, ulong size)
        {
            using (IInfrastructureObjectScope scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var imageManagement = scope.EnumerateInstances<MsvmImageManagementService>().First();

                var desc = new MsvmVirtualHardDiskSettingData(scope,
                    new CimInstance(scope.CimSession.GetClass("root/virtualization/v2", "Msvm_VirtualHardDiskSettingData")));
                // 1024 * 1024 gives a block size of 1048576.
                desc.BlockSize = 1024 * 1024;
                // For a path such as C:\vm\disk.vhdx the element name becomes disk.
                desc.ElementName = Path.GetFileNameWithoutExtension(path);
                desc.Format = (ushort) ImageFormat.VHDX;
                desc.MaxInternalSize = size;
                desc.Path = path;
                desc.Type = (ushort) VirtualDiskType.Dynamic;

                using (var serializer = CimSerializer.Create("MI_XML", 0))
                {
                    var cim = Encoding.Unicode.GetString(serializer.Serialize(desc.AsCimInstance(),
                        InstanceSerializationOptions.None));

                    var (retval, job) = imageManagement.CreateVirtualHardDisk(cim);
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }
            }
        }

        /// <summary>
        /// Turns a CimInstance into the MI_XML embedded-instance string that Hyper-V methods take
        /// as parameters, reading the serializer's bytes as UTF-16; the Define, Add and Modify
        /// calls below all pass their instances through it.
        /// </summary>
        private static string Serialize(CimInstance i)
        {
            using (var serializer = CimSerializer.Create("MI_XML", 0))
            {
                return Encoding.Unicode.GetString(serializer.Serialize(i,
                    InstanceSerializationOptions.None));
            }
        }

        /// <summary>
        /// Defines a new VM and gives it one SCSI controller carrying an empty hard-disk drive at
        /// address 0 and an empty DVD drive at address 1; ConfigureVMAsync attaches the VHD and ISO
        /// afterwards. The base settings come from the management service's capabilities: the
        /// single VirtualSystemSettingData whose InstanceID equals the given definition string is
        /// used as a template, named VMName and with secure boot off. The VM is then re-read
        /// through GetVMInfoAsync, so the result reflects what Hyper-V stored.
        /// </summary>
        private async Task<DockerVMInfo> CreateDefaultVMAsync(IInfrastructureObjectScope scope)
        {
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();

                var capabilities = scope.Associations().MsvmElementCapabilities
                    .Capabilities(vmService).OfType<MsvmVirtualSystemManagementCapabilities>().Single();
                var managementSettings = scope.Associations().MsvmSettingsDefineCapabilities
                    .PartComponent(capabilities).OfType<MsvmVirtualSystemSettingData>().Where(c => c.InstanceID == "Microsoft:Definition\\VirtualSystem\\VirtualSystemSubType\\Microsoft:Hyper-V:SubType:2").Single();

                var managementSettingsCustom = new MsvmVirtualSystemSettingData(scope,
                    new CimInstance(managementSettings.AsCimInstance()));
                managementSettingsCustom.ElementName = VMName;
                managementSettingsCustom.SecureBootEnabled = false;

                // No reference configuration and no resource settings are passed, so devices come
                // only from the template and the additions below; when the call runs as a job, the
                // defined system is taken from the job's affected elements instead.
                var (retval, job, result) = vmService.DefineSystem(null, new string[0],
                    Serialize(managementSettingsCustom.AsCimInstance()));

                await HandleMaybeAsyncJob(monitor, retval, job);

                if (retval == AsyncRetval)
                {
                    var jobResults = scope.Associations().MsvmAffectedJobElement.AffectedElement(job);
                    result = jobResults.OfType<CIMComputerSystem>().Single();
                }

                // Keys-only retrieval returns just the identifying properties, which is enough for
                // following associations and passing references.
                var opts = scope.KeysOnlyOption();

                // The settings that define the VM's state are what AddResourceSettings attaches
                // every new device to.
                var vmSettings = scope.Associations().MsvmSettingsDefineState.SettingData(result, opts).OfType<CIMVirtualSystemSettingData>().Single();

                var scsiControllers = await CreateScsiControllersAsync(scope, vmService, vmSettings, monitor);
                // CreateScsiControllersAsync throws unless it produced exactly one controller, so
                // index 0 always exists here.
                var scsiController0 = scsiControllers[0];
                await CreateDefaultHardDiskDriveAsync(scope, vmService, vmSettings, monitor, scsiController0);
                var dvdPool = await GetSyntheticDVDDriveResourcePoolAsync(scope);

                var dvdCapabilities = scope.Associations().MsvmElementCapabilities
                    .Capabilities(dvdPool, opts).OfType<MsvmAllocationCapabilities>().First();
                var dvdTemplate = scope.Associations().MsvmSettingsDefineCapabilities
                    .PartComponent(dvdCapabilities).OfType<MsvmResourceAllocationSettingData>().Where(d => d.InstanceID.EndsWith("Default")).FirstOrDefault();

                await CreateDefaultDVDDriveAsync(scope, vmService, vmSettings, monitor, scsiController0, dvdTemplate);

                return await GetVMInfoAsync();
            }
        }

        /// <summary>
        /// Builds a DVD drive from the default template of the synthetic DVD pool, points Parent at
        /// the SCSI controller's object key and places it at address 1, beside the hard disk at
        /// address 0.
        /// </summary>
        private async Task CreateDefaultDVDDriveAsync(IInfrastructureObjectScope scope, MsvmVirtualSystemManagementService vmService, CIMVirtualSystemSettingData machineConfig, HyperVTaskMonitor monitor, CIMResourceAllocationSettingData scsiController, MsvmResourceAllocationSettingData dvdTemplate)
        {
            var drive = (MsvmResourceAllocationSettingData) scope.Mapper.Create(scope,
                new CimInstance(dvdTemplate.AsCimInstance()));
            drive.Parent = new HyperVObjectKey(scsiController).ToString();
            drive.AddressOnParent = "1";
            var (retval, job, _) = vmService.AddResourceSettings(machineConfig,
                new[] { Serialize(drive.AsCimInstance()) });
            await HandleMaybeAsyncJob(monitor, retval, job);
        }

        /// <summary>
        /// Same pattern for the hard-disk drive: the disk pool's allocation settings whose
        /// InstanceID ends in "Default" are turned into a new instance, parented to the controller
        /// by its key and placed at address 0. No media are attached; media are later added as
        /// storage settings dependent on this drive.
        /// </summary>
        private async Task CreateDefaultHardDiskDriveAsync(IInfrastructureObjectScope scope, MsvmVirtualSystemManagementService vmService, CIMVirtualSystemSettingData machineConfig, HyperVTaskMonitor monitor, CIMResourceAllocationSettingData scsiController)
        {
            var syntheticDisk0Pool = await GetSyntheticDiskDriveResourcePoolAsync(scope);
            var capabilities = scope.Associations().MsvmElementCapabilities
                .Capabilities(syntheticDisk0Pool, scope.KeysOnlyOption()).OfType<MsvmAllocationCapabilities>().First();
            var allocationCapabilities = scope.Associations().MsvmSettingsDefineCapabilities
                .PartComponent(capabilities).OfType<MsvmResourceAllocationSettingData>().Where(d => d.InstanceID.EndsWith("Default")).FirstOrDefault();
            allocationCapabilities = new MsvmResourceAllocationSettingData(scope,
                new CimInstance(allocationCapabilities.InnerCimInstance));
            allocationCapabilities.Parent = new HyperVObjectKey(scsiController).ToString();
            allocationCapabilities.AddressOnParent = "0";
            var (retval, job, result) = vmService.AddResourceSettings(machineConfig,
                new[] { Serialize(allocationCapabilities.AsCimInstance()) });
            await HandleMaybeAsyncJob(monitor, retval, job);
        }

        /// <summary>
        /// Adds one SCSI controller from its pool's default template and returns the settings
        /// Hyper-V created. When the call completes at once the list comes from the method's
        /// output; when it runs as a job it is read from the job's affected elements. Any count
        /// other than one raises InvalidOperationException.
        /// </summary>
        private async Task<List<CIMResourceAllocationSettingData>> CreateScsiControllersAsync(IInfrastructureObjectScope scope, MsvmVirtualSystemManagementService vmService, CIMVirtualSystemSettingData machineConfig, HyperVTaskMonitor monitor)
        {
            var scsiControllerPool = await GetScsiControllerResourcePoolAsync(scope);
            var capabilities = scope.Associations().MsvmElementCapabilities
                .Capabilities(scsiControllerPool, scope.KeysOnlyOption()).OfType<MsvmAllocationCapabilities>().First();
            var allocationCapabilities = scope.Associations().MsvmSettingsDefineCapabilities
                .PartComponent(capabilities).OfType<MsvmResourceAllocationSettingData>().Where(d => d.InstanceID.EndsWith("Default")).FirstOrDefault();
            var allocationCapabilitiesRaw = Serialize(allocationCapabilities.AsCimInstance());
            var (retval, job, result) = vmService.AddResourceSettings(machineConfig,
                Enumerable.Repeat(allocationCapabilitiesRaw, 1).ToArray());
            await HandleMaybeAsyncJob(monitor, retval, job);
            if (retval == AsyncRetval)
            {
                result = scope.Associations().MsvmAffectedJobElement
                    .AffectedElement(job)
                    .OfType<CIMResourceAllocationSettingData>();
            }

            var scsiControllers = result.ToList();
            if (scsiControllers.Count != 1)
            {
                throw new InvalidOperationException("should have created 1 scsi controller");
            }

            return scsiControllers;
        }

        /// <summary>
        /// Brings an existing VM in line with the desired options, each change applied and awaited
        /// before the next: startup and shutdown actions, CPU count, static memory, a check of the
        /// controller layout, the VHD file, the drive media, and finally removal of all ethernet
        /// ports and the switch. Settings that already match are left untouched. A wrong controller
        /// or drive count throws InvalidVMConfigurationException before disks or media change,
        /// while the CPU and memory changes already made stay applied.
        /// </summary>
        private async Task ConfigureVMAsync(IInfrastructureObjectScope scope, DockerVMInfo actual, VMCreationOptions desired)
        {
            var opts = scope.KeysOnlyOption();
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();
                // The VM is looked up by the Name that GetVMInfoAsync returned as actual.ID.
                var vm = scope.QueryInstances<MsvmComputerSystem>($"Name = '{actual.ID}'").Single();
                var machineConfig = scope.Associations().MsvmSettingsDefineState.SettingData(vm)
                    .OfType<CIMVirtualSystemSettingData>().Single();

                var vmResources = scope.Associations().MsvmVirtualSystemSettingDataComponent
                    .PartComponent(machineConfig).ToList();

                if (machineConfig.AutomaticStartupAction != AutomaticStartupNothing)
                {
                    machineConfig.AutomaticStartupAction = AutomaticStartupNothing;
                    machineConfig.AutomaticShutdownAction = AutomaticShutdownTurnOff;
                    var (retval, job) =
                        vmService.ModifySystemSettings(Serialize(machineConfig.AsCimInstance()));
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                // The comparison uses the clamped value, so a request above the host's processor
                // count does not cause a change on every run once the VM already holds the
                // maximum.
                var desiredCpus = NormalizeDesiredCpus(desired.CPUs);
                if (actual.CPUs != desiredCpus)
                {
                    var processor = vmResources.OfType<MsvmProcessorSettingData>().Single();
                    processor.VirtualQuantity = (ulong) desiredCpus;
                    var (retval, job, _) =
                        vmService.ModifyResourceSettings(new[] {Serialize(processor.AsCimInstance())});
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                var memory = scope.Associations().MsvmVirtualSystemSettingDataComponent.PartComponent(machineConfig).OfType<MsvmMemorySettingData>().Single();
                // Memory is made static: a VM with dynamic memory on, or with 1024 when 2048 is
                // wanted, gets DynamicMemoryEnabled false and VirtualQuantity 2048 in one
                // ModifyResourceSettings call.
                if (memory.DynamicMemoryEnabled.Value ||
                    memory.VirtualQuantity != (ulong) desired.MemoryMB) {
                    memory.SetProperty("DynamicMemoryEnabled", false);
                    memory.VirtualQuantity = (ulong)desired.MemoryMB;
                    var (retval, job, _) = vmService.ModifyResourceSettings(new[] { Serialize(memory.AsCimInstance()) });
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                // One SCSI controller with two drives
                var scsiControllers = GetSyntheticScsiControllers(vmResources).ToList();
                if (scsiControllers.Count != 1)
                {
                    throw new InvalidVMConfigurationException("VM should have 1 scsi controller");
                }

                // The controller's dependent resources are its drives; index 0 is treated as the
                // VHD slot and index 1 as the ISO slot below.
                var connectedDrives = scope.Associations().MsvmResourceDependentOnResource
                    .Dependent(scsiControllers[0], opts).ToList();
                if (connectedDrives.Count != 2)
                {
                    throw new InvalidVMConfigurationException("SCSI controller0 should have 2 drives");
                }

                // A missing VHD file is created at the requested size; an existing one is only
                // grown: with MaxInternalSize at 60 GB, a request for 64 GB resizes it and a
                // request for 48 GB leaves it alone. ACLs are applied in every case where VHDPath
                // is set.
                if (desired.VHDPath != null)
                {
                    if (!File.Exists(desired.VHDPath))
                    {
                        await CreateVHDXAsync(desired.VHDPath, desired.VHDSize);
                    }
                    else
                    {
                        var vhdSubmittedSettings =
                            GetVhdSettingData(desired.VHDPath);
                        if (desired.VHDSize > vhdSubmittedSettings.MaxInternalSize)
                        {
                            await ResizeVHDAsync(desired.VHDPath, desired.VHDSize);
                        }
                    }

                    _vhdACLManager.SetVHDACLs(desired.VHDPath, actual.ID);
                }

                // Storage templates for ISO and VHD media come from the default allocation
                // settings of their primordial pools and are only used when a drive has no media
                // yet.
                var isoPool = await GetISOResourcePoolAsync(scope);
                var capabilities = scope.Associations().MsvmElementCapabilities
                    .Capabilities(isoPool, opts).OfType<MsvmAllocationCapabilities>().First();
                var isoTemplate = scope.Associations().MsvmSettingsDefineCapabilities
                    .PartComponent(capabilities).OfType<MsvmStorageAllocationSettingData>().Where(d => d.InstanceID.EndsWith("Default")).FirstOrDefault();

                var vhdPool = await GetVHDResourcePoolAsync(scope);
                capabilities = scope.Associations().MsvmElementCapabilities
                   .Capabilities(vhdPool, opts).OfType<MsvmAllocationCapabilities>().First();
                var vhdTemplate = scope.Associations().MsvmSettingsDefineCapabilities
                    .PartComponent(capabilities).OfType<MsvmStorageAllocationSettingData>().Where(d => d.InstanceID.EndsWith("Default")).FirstOrDefault();

                // Both drives are examined concurrently; each result says whether its media
                // setting is to be added, removed, updated, or left alone when the setting is
                // null.
                var driveSettingTasks = new[]
                {
                    SetDriveSourcePathAsync(connectedDrives[0], desired.VHDPath, vhdTemplate),
                    SetDriveSourcePathAsync(connectedDrives[1], desired.DockerDesktopISO, isoTemplate)
                };

                var toRemove = new List<MsvmStorageAllocationSettingData>();
                var toUpdate = new List<MsvmStorageAllocationSettingData>();
                var toAdd = new List<MsvmStorageAllocationSettingData>();

                foreach (var t in await Task.WhenAll(driveSettingTasks))
                {
                    var (drive, isNew, shouldRemove) = t;
                    if (drive == null)
                    {
                        continue;
                    }

                    // isNew is tested first; SetDriveSourcePathAsync never returns isNew and
                    // shouldRemove both true.
                    if (isNew)
                    {
                        toAdd.Add(drive);
                    }
                    else if (shouldRemove)
                    {
                        toRemove.Add(drive);
                    }
                    else
                    {
                        toUpdate.Add(drive);
                    }
                }

                // Removals go first, then additions, then updates, each batch as a single call.
                if (toRemove.Count > 0)
                {
                    var (retval, job) = vmService.RemoveResourceSettings(toRemove);
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                if (toAdd.Count > 0)
                {
                    var (retval, job, _) = vmService.AddResourceSettings(machineConfig,
                        toAdd.Select(r => Serialize(r.InnerCimInstance)).ToArray());
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }
                
                if (toUpdate.Count > 0)
                {
                    var (retval, job, _) =
                       vmService.ModifyResourceSettings(toUpdate.Select(r => Serialize(r.InnerCimInstance)).ToArray());
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                // No other ethernet ports
                var existingEthernetPorts =
                    vmResources.OfType<MsvmEthernetPortAllocationSettingData>().ToList();
                // The port lists come from vmResources read at the start. Ethernet port
                // allocations are removed, then synthetic ethernet ports, then the switch; unlike
                // in RemoveVMAsync, an exception from RemoveSwitchAsync here propagates.
                if (existingEthernetPorts.Count > 0)
                {
                    var (retval, job) = vmService.RemoveResourceSettings(existingEthernetPorts);
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                var existingSyntheticEthernetPorts =
                    vmResources.OfType<MsvmSyntheticEthernetPortSettingData>().ToList();
                if (existingSyntheticEthernetPorts.Count > 0)
                {
                    var (retval, job) = vmService.RemoveResourceSettings(existingSyntheticEthernetPorts);
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                await RemoveSwitchAsync(scope, monitor);
            }
        }

        /// <summary>
        /// Decides how one drive's media must change to point at path. No media and a null path
        /// gives (null, false, false); no media and a path gives a new setting from the template,
        /// parented to the drive, with HostResource [path] and isNew true. Existing media and a
        /// null path gives that setting with shouldRemove true. Existing media whose first
        /// HostResource equals path gives null, meaning no change; any other path rewrites
        /// HostResource to [path] for an update. The comparison is exact, case-sensitive string
        /// equality.
        /// </summary>
        private async Task<(MsvmStorageAllocationSettingData newDriveSetting, bool isNew, bool shouldRemove)>
            SetDriveSourcePathAsync(CIMResourceAllocationSettingData driveSetting,
                string path, MsvmStorageAllocationSettingData isoOrVHDTemplate)
        {
            var scope = driveSetting.InfrastuctureObjectScope;
            bool isNew = false;
            var vhdOrIso = await GetVHDOrIsoSettingAsync(driveSetting);
            if (vhdOrIso == null)
            {
                if (path == null)
                {
                    return (null, false, false);
                }

                vhdOrIso = new MsvmStorageAllocationSettingData(scope,
                    new CimInstance(isoOrVHDTemplate.InnerCimInstance));
                vhdOrIso.Parent = new HyperVObjectKey(driveSetting).ToString();
                isNew = true;
            }
            
            if (path == null)
            {
                return (vhdOrIso, false, true);
            }

            if ((vhdOrIso.HostResource?.Length ?? 0) > 0 && vhdOrIso.HostResource[0] == path)
            {
                return (null, false, false);
            }

            vhdOrIso.HostResource = new[] {path};
            return (vhdOrIso, isNew, false);
        }

        /// <summary>
        /// Returns the first HostResource entry of the drive's media, or null when the drive has no
        /// media or its HostResource is null or empty.
        /// </summary>
        private async Task<string> GetDriveSourcePathAsync(CIMResourceAllocationSettingData driveSetting)
        {
            var harddrive = await GetVHDOrIsoSettingAsync(driveSetting);
            if (harddrive?.HostResource == null || harddrive.HostResource.Length == 0)
            {
                return null;
            }

            return harddrive.HostResource[0];
        }

        /// <summary>
        /// Each of these wrappers fixes the ResourceSubType string passed to
        /// GetPrimordialResourcePoolAsync for one kind of pool.
        /// </summary>
        private Task<MsvmResourcePool> GetScsiControllerResourcePoolAsync(IInfrastructureObjectScope scope)
        {
            return GetPrimordialResourcePoolAsync(scope, "Microsoft:Hyper-V:Synthetic SCSI Controller");
        }

        private Task<MsvmResourcePool> GetSyntheticDiskDriveResourcePoolAsync(IInfrastructureObjectScope scope)
        {
            return GetPrimordialResourcePoolAsync(scope, "Microsoft:Hyper-V:Synthetic Disk Drive");
        }

        private Task<MsvmResourcePool> GetVHDResourcePoolAsync(IInfrastructureObjectScope scope)
        {
            return GetPrimordialResourcePoolAsync(scope, "Microsoft:Hyper-V:Virtual Hard Disk");
        }

        private Task<MsvmResourcePool> GetSyntheticDVDDriveResourcePoolAsync(IInfrastructureObjectScope scope)
        {
            return GetPrimordialResourcePoolAsync(scope, "Microsoft:Hyper-V:Synthetic DVD Drive");
        }

        private Task<MsvmResourcePool> GetISOResourcePoolAsync(IInfrastructureObjectScope scope)
        {
            return GetPrimordialResourcePoolAsync(scope, "Microsoft:Hyper-V:Virtual CD/DVD Disk");
        }

        /// <summary>
        /// Queries, with keys only, the primordial pool of the given subtype; ToTask completes with
        /// the last pool the observable produces.
        /// </summary>
        private Task<MsvmResourcePool> GetPrimordialResourcePoolAsync(IInfrastructureObjectScope scope,
            string resourceSubType)
        {
            var opts = scope.KeysOnlyOption();
            return scope.QueryInstancesAsync<MsvmResourcePool>(
                $"Primordial = true AND ResourceSubType='{resourceSubType}'", opts).ToTask();
        }

        /// <summary>
        /// Caps a requested CPU count at the host's logical processors, summed over every
        /// Win32_Processor instance. With two processors of 8 logical processors each the total is
        /// 16: a request of 24 becomes 16 and a request of 4 stays 4. Values at or below the total,
        /// zero included, pass unchanged.
        /// </summary>
        private int NormalizeDesiredCpus(int value)
        {
            using (var scope = _scopeProvider.CreateRootCimV2())
            {
                var total = scope.EnumerateInstances<SimCim.Root.V2.Win32Processor>().Sum(p => p.NumberOfLogicalProcessors.Value);
                if (value > total)
                {
                    return (int)total;
                }

                return value;
            }
        }

        /// <summary>
        /// Reads the VM's state into a DockerVMInfo: ID, status and CPU count from the summary,
        /// memory from the memory settings, and the VHD and ISO paths from the media on the
        /// controller's first and second drives. Returns null when no VM is named VMName; several
        /// VMs, a missing computer system or setting node, any ethernet port allocation, a
        /// controller count other than one or a drive count other than two all throw.
        /// </summary>
        private async Task<DockerVMInfo> GetVMInfoAsync()
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            {
                var vm = scope.QueryInstances<MsvmSummaryInformation>(
                    $"ElementName = '{VMName}'"
                ).ToList();

                if (vm.Count == 0)
                {
                    return null;
                }

                if (vm.Count > 1)
                {
                    throw new MultipleVMFoundException();
                }

                var settingData = vm[0];
                var dockerVm = new DockerVMInfo
                {
                    ID = settingData.Name, Status = (VMStatus)settingData.EnabledState.GetValueOrDefault(),
                    CPUs = settingData.NumberOfProcessors.GetValueOrDefault(),
                };

                var vmComputerInfo = scope.Associations().MsvmComputerSystemSummaryInformation.Antecedent(settingData).SingleOrDefault();
                if (vmComputerInfo == null)
                {
                    throw new InvalidVMConfigurationException("can't access the vm computer system node");
                }

                var definedSettings = scope.Associations().MsvmSettingsDefineState.SettingData(vmComputerInfo)
                    .SingleOrDefault();

                if (definedSettings == null)
                {
                    throw new InvalidVMConfigurationException("can't access the vm computer define setting state");
                }

                var opts = scope.KeysOnlyOption();
                var vmComponents = scope.Associations().MsvmVirtualSystemSettingDataComponent
                    .PartComponent((CIMVirtualSystemSettingData)definedSettings).ToList();

                
                var memory = vmComponents.OfType<MsvmMemorySettingData>().Single();
                // A missing VirtualQuantity becomes 0 MB.
                dockerVm.MemoryMB = (int) memory.VirtualQuantity.GetValueOrDefault();

                // No other ethernet ports
                var ethernetPorts = vmComponents.OfType<MsvmEthernetPortAllocationSettingData>().ToList();
                if (ethernetPorts.Count > 0)
                {
                    throw new InvalidVMConfigurationException("VM has an ethernet port allocated");
                }

                // One SCSI controller with two drives
                var scsiDevices = GetSyntheticScsiControllers(vmComponents).ToList();
                if (scsiDevices.Count != 1)
                {
                    throw new InvalidVMConfigurationException("VM should have 1 scsi controller1");
                }
                var scsiDrives = scope.Associations().MsvmResourceDependentOnResource.Dependent(scsiDevices[0], opts).ToList();
                if (scsiDrives.Count != 2)
                {
                    throw new InvalidVMConfigurationException("SCSI controller0 should have 2 drives");
                }

                // Both paths are read concurrently and written into dockerVm by continuations;
                // WhenAll waits for both before the object is returned.
                var tasks = new[]
                {
                    GetDriveSourcePathAsync(scsiDrives[0]).ContinueWith(t => dockerVm.VHDPath = t.Result),
                    GetDriveSourcePathAsync(scsiDrives[1]).ContinueWith(t => dockerVm.DockerDesktopISO = t.Result),
                };

                await Task.WhenAll(tasks);

                return dockerVm;
            }
        }

        /// <summary>
        /// Tells whether the guest's shutdown component is running: it follows the system to its
        /// defining settings, takes the first shutdown component setting among their parts, and
        /// compares its EnabledState with the Running status value. Missing settings or a missing
        /// component give false.
        /// </summary>
        private bool IsShutdownServiceRunning(CIMComputerSystem system)
        {
            var definedSettings = system.InfrastuctureObjectScope.Associations().MsvmSettingsDefineState.SettingData(system)
                .SingleOrDefault();
            if (definedSettings == null)
            {
                return false;
            }

            var shutdown = system.InfrastuctureObjectScope.Associations().MsvmVirtualSystemSettingDataComponent.PartComponent((CIMVirtualSystemSettingData)definedSettings)
                .OfType<MsvmShutdownComponentSettingData>()
                .FirstOrDefault();
            if (shutdown == null)
            {
                return false;
            }

            return shutdown.EnabledState == (ushort) VMStatus.Running;
        }

        /// <summary>
        /// Deletes the IP addresses of the host adapter behind each internal port named SwitchName,
        /// then destroys each virtual switch with that name, awaiting each job. A port DeviceID of
        /// the form Microsoft:X is matched against an adapter DeviceID of {X}, since Substring(10)
        /// drops the ten characters of "Microsoft:". When nothing matches, nothing is deleted.
        /// </summary>
        private async Task RemoveSwitchAsync(IInfrastructureObjectScope scope, HyperVTaskMonitor monitor)
        {
            var vmswitches = scope.QueryInstances<MsvmVirtualEthernetSwitch>($"ElementName = '{SwitchName}'");

            var internalPorts = scope.QueryInstances<MsvmInternalEthernetPort>($"ElementName = '{SwitchName}'");
            var switchService = scope.EnumerateInstances<MsvmVirtualEthernetSwitchManagementService>().Single();
            foreach (var port in internalPorts)
            {
                if (port.DeviceID?.StartsWith("Microsoft:") != false)
                {
                    using (var standardScope = _scopeProvider.CreateRootStandardCimV2())
                    {
                        // The chain runs from adapter to its IP interfaces to their IP addresses
                        // through two association classes, and is collected into a list before any
                        // address is deleted.
                        var addresses = standardScope
                            .QueryInstances<SimCim.Root.StandardCimV2.MSFTNetAdapter>($"DeviceID = '{{{port.DeviceID.Substring(10)}}}'")
                            .SelectMany(a => new SimCim.Root.StandardCimV2.MSFTNetIPInterfaceAdapterAssociation(a.InfrastuctureObjectScope).Antecedent(a))
                            .SelectMany(i => new SimCim.Root.StandardCimV2.MSFTNetIPInterfaceIPAddressAssociation(i.InfrastuctureObjectScope).Dependent(i)).ToList();
                        foreach (var address in addresses)
                        {
                            standardScope.CimSession.DeleteInstance(address.AsCimInstance());
                        }
                    }
                }
            }

            foreach (var vmswitch in vmswitches)
            {
                var (retval, job) = switchService.DestroySystem(vmswitch);
                await HandleMaybeAsyncJob(monitor, retval, job);
            }
        }

        /// <summary>
        /// Keeps only resource settings whose subtype marks them as synthetic SCSI controllers;
        /// GetVMInfoAsync and ConfigureVMAsync both require exactly one.
        /// </summary>
        private IEnumerable<MsvmResourceAllocationSettingData> GetSyntheticScsiControllers(
            IEnumerable<CIMManagedElement> vmDefineStateElements)
        {
            return vmDefineStateElements.OfType<MsvmResourceAllocationSettingData>().Where(r =>
                r.ResourceSubType == "Microsoft:Hyper-V:Synthetic SCSI Controller");
        }

        /// <summary>
        /// Returns the resource allocation settings that depend on a controller setting, which are
        /// the drives attached to it.
        /// </summary>
        private IEnumerable<MsvmResourceAllocationSettingData> GetConnectedDriveSettings(
            MsvmResourceAllocationSettingData scsiControllerSetting)
        {
            return scsiControllerSetting.InfrastuctureObjectScope.Associations().MsvmResourceDependentOnResource.Dependent(scsiControllerSetting)
                .OfType<MsvmResourceAllocationSettingData>();
        }

        /// <summary>
        /// Finds the single storage setting dependent on a drive, which is the media attached to
        /// it, and resolves to null when there is none.
        /// </summary>
        private Task<MsvmStorageAllocationSettingData> GetVHDOrIsoSettingAsync(CIMResourceAllocationSettingData driveSetting)
        {
            return (driveSetting.InfrastuctureObjectScope.Associations().MsvmResourceDependentOnResource.DependentAsync(driveSetting).OfType<MsvmStorageAllocationSettingData>().SingleOrDefaultAsync()).ToTask();
        }

        /// <summary>
        /// Gives the name of the switch that the VM's single ethernet port allocation points to. No
        /// allocation or an empty HostResource returns null; more than one allocation, or more than
        /// one HostResource entry, throws. The one entry is parsed as an object key and resolved to
        /// the switch whose ElementName is returned.
        /// </summary>
        private string GetConnectedSwitchName(IEnumerable<CIMManagedElement> vmDefineStateElements)
        {
            var vmEthernetPortAllocations =
                vmDefineStateElements.OfType<MsvmEthernetPortAllocationSettingData>().ToList();
            if (vmEthernetPortAllocations.Count > 1)
            {
                throw new InvalidVMConfigurationException("VM has more than 1 ethernet port allocated");
            }

            if (vmEthernetPortAllocations.Count == 0)
            {
                return null;
            }

            var port = vmEthernetPortAllocations[0];
            if (port.HostResource == null || port.HostResource.Length == 0)
            {
                return null;
            }

            if (port.HostResource.Length > 1)
            {
                throw new InvalidVMConfigurationException("Ethernet port references multiple elements");
            }

            var ethernetSwitch =
                (MsvmVirtualEthernetSwitch) HyperVObjectKey.Parse(port.HostResource[0])
                    .GetInfrastructureObject(port.InfrastuctureObjectScope);
            return ethernetSwitch.ElementName;
        }

        /// <summary>
        /// Completion check for every Hyper-V method call here. A retval of SuccessRetval returns
        /// at once; AsyncRetval waits on the job until it completes or fails and lets
        /// HandleUpdatedJob judge its final state; any other value throws InvalidOperationException
        /// naming it. The job is only looked at in the AsyncRetval case.
        /// </summary>
        private async Task HandleMaybeAsyncJob(HyperVTaskMonitor taskMonitor, uint retval, CIMConcreteJob job)
        {
            if (retval == SuccessRetval)
            {
                return;
            }

            if (retval == AsyncRetval)
            {
                var updatedJob = await taskMonitor.AwaitableFor(job).WaitForCompletionOrFailureAsync();
                HandleUpdatedJob(updatedJob);
            }
            else
            {
                throw new InvalidOperationException($"Operation failed with result {retval}");
            }
        }

        /// <summary>
        /// A null job from the monitor raises ArgumentNullException; JobCompleted returns normally;
        /// any other state throws, quoting the job's ErrorDescription when present and the numeric
        /// state otherwise.
        /// </summary>
        private static void HandleUpdatedJob(CIMConcreteJob updatedJob)
        {
            if (updatedJob == null)
            {
                throw new ArgumentNullException("updatedJob");
            }

            var state = updatedJob.JobState.GetValueOrDefault();
            if (state == JobCompleted)
            {
                return;
            }

            if (updatedJob.ErrorDescription != null)
            {
                throw new InvalidOperationException("job failed with message: " + updatedJob.ErrorDescription);
            }
            else
            {
                throw new InvalidOperationException("job failed without details. State is " + state);
            }
        }
    }
}
