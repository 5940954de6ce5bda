/*
 * Creates, checks, reconfigures, starts, stops and removes one Hyper-V virtual machine named
 * DockerDesktopVM, and manages its virtual hard disk files, through WMI classes in the
 * root/virtualization/v2 namespace. Each public operation opens its own object scope and, where it
 * calls management methods, a HyperVTaskMonitor; every method call returns a return value and an
 * optional job, and HandleMaybeAsyncJob turns these into either an immediate return, an awaited
 * job or an exception. CreateOrConfigureDockerVMAsync is the main path: it reads the VM's current
 * state with GetVMInfoAsync, builds a default VM when none exists, then brings CPUs, memory,
 * attached disk and ISO in line with the requested options. GetVMInfoAsync and ConfigureVMAsync
 * both require exactly one SCSI controller with exactly two attached drives, the first holding the
 * VHD and the second the ISO, which is the layout CreateDefaultVMAsync builds.
 */
using Docker.Core;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using Microsoft.Management.Infrastructure.Serialization;
using SimCim.Core;
using SimCim.Root.Virtualization.V2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace Docker.Backend
{
    public class HyperVInfrastructure : IHyperVInfrastructure
    {
        /// <summary>
        /// Supplies the WMI scopes; each method creates and disposes its own scope rather than
        /// keeping one open.
        /// </summary>
        private readonly IInfrastructureObjectScopeProvider _scopeProvider;
        /// <summary>
        /// Applies file permissions to the VHD so the VM identified by its ID can use it; called
        /// only after the VHD exists.
        /// </summary>
        private readonly IVHDACLManager _vhdACLManager;
        /// <summary>
        /// Management method return value meaning the call finished synchronously with success.
        /// </summary>
        private const uint SuccessRetval = 0;
        /// <summary>
        /// Management method return value meaning a job was started; the result must be read from
        /// that job.
        /// </summary>
        private const uint AsyncRetval = 4096;
        /// <summary>
        /// JobState value treated as successful completion by HandleUpdatedJob.
        /// </summary>
        private const ushort JobCompleted = 7;
        /// <summary>
        /// Every lookup of the Docker VM matches on this ElementName; the WQL queries below repeat
        /// the same text literally, so a change here must be made there too.
        /// </summary>
        private const string VMName = "DockerDesktopVM";
        /// <summary>
        /// ElementName of the switch and internal ports that RemoveSwitchAsync deletes.
        /// </summary>
        private const string SwitchName = "DockerNAT";
        private readonly ILogger _logger = new Logger(typeof(HyperVInfrastructure));

        public HyperVInfrastructure(IInfrastructureObjectScopeProvider scopeProvider, IVHDACLManager vhdACLManager)
        {
            _scopeProvider = scopeProvider;
            _vhdACLManager = vhdACLManager;
        }




        /// <summary>
        /// Reads the settings of an existing virtual disk file. The service returns them as an
        /// MI_XML string, so they are turned back into a CimInstance and mapped to the typed
        /// wrapper. A non-zero return value throws; the returned job is not awaited because only a
        /// synchronous result is accepted.
        /// </summary>
        public MsvmVirtualHardDiskSettingData GetVhdSettingData(string path)
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            {
                var imageManagementService = scope.EnumerateInstances<MsvmImageManagementService>().First();
                var (retval, job, settingsSerialized) = imageManagementService.GetVirtualHardDiskSettingData(path);
                if (retval != SuccessRetval)
                {
                    throw new InvalidOperationException("Operation failed with result " + retval);
                }
                using (CimDeserializer deserializer = CimDeserializer.Create("MI_XML", 0))
                {
                    uint refCount = 0;
                    // The string is encoded as UTF-16 bytes, matching how Serialize produces it;
                    // refCount starts at 0 so reading begins at the first byte, and the class list
                    // from the namespace lets the deserializer resolve the instance's class.
                    var settingsObject = deserializer.DeserializeInstance(Encoding.Unicode.GetBytes(settingsSerialized), ref refCount, scope.CimSession.EnumerateClasses("root/virtualization/v2"));

                    return (MsvmVirtualHardDiskSettingData)scope.Mapper.Create(scope, settingsObject);
                }
            }
        }

        /// <summary>
        /// Grows or shrinks the disk file at path to newSize bytes and waits for any job the
        /// service starts.
        /// </summary>
        public async Task ResizeVHDAsync(string path, ulong newSize)
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var imageManagementService = scope.EnumerateInstances<MsvmImageManagementService>().First();
                var (retval, job) = imageManagementService.ResizeVirtualHardDisk(newSize, path);
                await HandleMaybeAsyncJob(monitor, retval, job);
            }
        }

        /// <summary>
        /// Ensures the VM exists and matches options. If the lookup raises
        /// VMInvalidStateMustRecreateException, the VM and its switch are removed and vmInfo stays
        /// null, so the next step builds a fresh VM; any other lookup exception propagates.
        /// </summary>
        public async Task CreateOrConfigureDockerVMAsync(VMCreationOptions options)
        {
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

                // Runs for both new and existing VMs, so a freshly created VM still gets its CPUs,
                // memory, disk, ISO and network applied here.
                await ConfigureVMAsync(scope, vmInfo, options);
            }
        }

        /// <summary>
        /// Converts a CIM instance to the MI_XML text form that the virtual system management
        /// methods accept, as UTF-16, the same encoding GetVhdSettingData reads back.
        /// </summary>
        private static string Serialize(CimInstance i)
        {
            using (var serializer = CimSerializer.Create("MI_XML", 0))
            {
                return Encoding.Unicode.GetString(serializer.Serialize(i, InstanceSerializationOptions.None));
            }
        }

        /// <summary>
        /// Builds an empty VM with one SCSI controller, a hard disk drive at address 0 and a DVD
        /// drive at address 1 on that controller, then returns the state read by GetVMInfoAsync.
        /// The drive order matters: ConfigureVMAsync and GetVMInfoAsync treat the first dependent
        /// drive as the VHD slot and the second as the ISO slot.
        /// </summary>
        private async Task<DockerVMInfo> CreateDefaultVMAsync(IInfrastructureObjectScope scope)
        {
            using (var opts = new CimOperationOptions())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var vmManagementService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();

                // Create the VM in HyperV

                var vmCapabilities = scope.Associations().MsvmElementCapabilities
                    .Capabilities(vmManagementService).OfType<MsvmVirtualSystemManagementCapabilities>().Single();

                // The capabilities of the management service expose predefined VM setting
                // templates; one is selected by its InstanceID below, and Single throws if none or
                // several match.
                var vmTypeDefinitions = scope.Associations().MsvmSettingsDefineCapabilities
                    .PartComponent(vmCapabilities).OfType<MsvmVirtualSystemSettingData>();

                var vmTypeDefinition = vmTypeDefinitions.Single(c => c.InstanceID == @"Microsoft:Definition\VirtualSystem\VirtualSystemSubType\Microsoft:Hyper-V:SubType:2");

                // Works on a copy so the predefined template instance itself is left unchanged
                // before its name and secure boot flag are overwritten.
                var vmTypeDefinitionDup = new MsvmVirtualSystemSettingData(scope, new CimInstance(vmTypeDefinition.AsCimInstance()));
                vmTypeDefinitionDup.ElementName = VMName;
                vmTypeDefinitionDup.SecureBootEnabled = false;



                // DefineSystem returns the new computer system directly only when it finishes
                // synchronously.
                var (retval, job, createdVMComputerSystem) = vmManagementService.DefineSystem(null, Array.Empty<string>(), Serialize(vmTypeDefinitionDup.AsCimInstance()));

                await HandleMaybeAsyncJob(monitor, retval, job);

                // For an asynchronous definition the out value is not usable, so the created
                // computer system is read from the elements the finished job affected.
                if (retval == AsyncRetval)
                {
                    var affectedElements = scope.Associations().MsvmAffectedJobElement
                        .AffectedElement(job).OfType<CIMComputerSystem>();

                    createdVMComputerSystem = affectedElements.Single();
                }

                // Keys-only retrieval is enough here because defineState is only used as a
                // reference when adding resources.
                var getPredefinedOnly = scope.KeysOnlyOption();

                var defineState = scope.Associations().MsvmSettingsDefineState
                    .SettingData(createdVMComputerSystem, getPredefinedOnly).OfType<CIMVirtualSystemSettingData>().Single();


                // Returns a list holding exactly one controller, so controllers[0] is always that
                // controller; both drives are attached to it.
                var controllers = await CreateScsiControllersAsync(scope, vmManagementService, defineState, monitor);
                
                await CreateDefaultHardDiskDriveAsync(scope, vmManagementService, defineState, monitor, controllers[0]);
                // The DVD template is located the same way as the disk template: the primordial
                // pool's allocation capabilities list templates, and the one whose InstanceID ends
                // in Default is used.
                var vmComponentCapabilities = scope.Associations().MsvmElementCapabilities.Capabilities(await GetSyntheticDVDDriveResourcePoolAsync(scope), scope.KeysOnlyOption()).OfType<MsvmAllocationCapabilities>().First();
                var dvdTemplate = scope.Associations().MsvmSettingsDefineCapabilities.PartComponent(vmComponentCapabilities).OfType<MsvmResourceAllocationSettingData>().FirstOrDefault(d => d.InstanceID.EndsWith("Default"));
                await CreateDefaultDVDDriveAsync(scope, vmManagementService, defineState, monitor, controllers[0], dvdTemplate);

                return await GetVMInfoAsync();
            }
        }

        /// <summary>
        /// Copies the DVD template, attaches it to the given controller at address 1 and adds it to
        /// the VM configuration.
        /// </summary>
        private async Task CreateDefaultDVDDriveAsync(IInfrastructureObjectScope scope, MsvmVirtualSystemManagementService vmService, CIMVirtualSystemSettingData machineConfig, HyperVTaskMonitor monitor, CIMResourceAllocationSettingData scsiController, MsvmResourceAllocationSettingData dvdTemplate)
        {
            var driveSettings = (MsvmResourceAllocationSettingData)scope.Mapper.Create(scope, new CimInstance(dvdTemplate.AsCimInstance()));

            // Parent takes the controller's object key in string form, which is how the drive is
            // tied to that controller.
            driveSettings.Parent = new HyperVObjectKey(scsiController).ToString();
            driveSettings.AddressOnParent = "1";

            var (retval, job, _) = vmService.AddResourceSettings(machineConfig, Serialize(driveSettings.AsCimInstance()));

            await HandleMaybeAsyncJob(monitor, retval, job);

        }

        /// <summary>
        /// Finds the default synthetic disk drive template, copies it, attaches it at address 0 of
        /// the controller and adds it to the VM configuration.
        /// </summary>
        private async Task CreateDefaultHardDiskDriveAsync(IInfrastructureObjectScope scope, MsvmVirtualSystemManagementService vmService, CIMVirtualSystemSettingData machineConfig, HyperVTaskMonitor monitor, CIMResourceAllocationSettingData scsiController)
        {
            var vmComponentCapabilities = scope.Associations().MsvmElementCapabilities.Capabilities(await GetSyntheticDiskDriveResourcePoolAsync(scope), scope.KeysOnlyOption()).OfType<MsvmAllocationCapabilities>().First();
            var hardDriveTemplate = scope.Associations().MsvmSettingsDefineCapabilities.PartComponent(vmComponentCapabilities).OfType<MsvmResourceAllocationSettingData>().FirstOrDefault(d => d.InstanceID.EndsWith("Default"));

            // Replaces the variable with a fresh instance built from the template so the property
            // changes below do not alter the template.
            hardDriveTemplate = new MsvmResourceAllocationSettingData(scope, new CimInstance(hardDriveTemplate.InnerCimInstance));

            hardDriveTemplate.Parent = new HyperVObjectKey(scsiController).ToString();
            hardDriveTemplate.AddressOnParent = "0";

            var (retval, job, _) = vmService.AddResourceSettings(machineConfig, Serialize(hardDriveTemplate.AsCimInstance()));

            await HandleMaybeAsyncJob(monitor, retval, job);

        }

        /// <summary>
        /// Adds the default SCSI controller template to the VM and returns the controller settings
        /// that were created, failing unless exactly one was created.
        /// </summary>
        private async Task<List<CIMResourceAllocationSettingData>> CreateScsiControllersAsync(
            IInfrastructureObjectScope scope, MsvmVirtualSystemManagementService vmService,
            CIMVirtualSystemSettingData machineConfig, HyperVTaskMonitor monitor)
        {            
            // Chains resource pool, allocation capabilities and the template whose InstanceID ends
            // in Default; unlike the drive templates this one is serialized directly without
            // copying, since none of its properties are changed.
            var defaultController = scope.Associations().MsvmSettingsDefineCapabilities.PartComponent(scope.Associations().MsvmElementCapabilities.Capabilities(await GetScsiControllerResourcePoolAsync(scope), scope.KeysOnlyOption()).OfType<MsvmAllocationCapabilities>().First()).OfType<MsvmResourceAllocationSettingData>().FirstOrDefault(d => d.InstanceID.EndsWith("Default"));

            //Create the default SCSI controller to the VM

            var (retval, job, scsiControllersEnum) = vmService.AddResourceSettings(machineConfig, Serialize(defaultController.AsCimInstance()));

            await HandleMaybeAsyncJob(monitor, retval, job);

            // When a job ran, the synchronous out value is replaced by the resource settings the
            // job affected.
            if (retval == AsyncRetval)
            {
                scsiControllersEnum = scope.Associations().MsvmAffectedJobElement.AffectedElement(job).OfType<CIMResourceAllocationSettingData>();
            }

            var scsiControllers = scsiControllersEnum.ToList();
            if (scsiControllers.Count != 1)
            {
                throw new InvalidOperationException("should have created 1 scsi controller");
            }

            return scsiControllers;
        }

        /// <summary>
        /// Applies the desired options to an existing VM in a fixed order: CPUs, memory, layout
        /// checks, VHD file creation or growth, drive source paths, NIC removal and finally switch
        /// removal. Each change is sent only when the current value differs, so running it on a VM
        /// that already matches mainly performs the checks.
        /// </summary>
        private async Task ConfigureVMAsync(IInfrastructureObjectScope scope, DockerVMInfo actual, VMCreationOptions desired)
        {
            using(var opts = new CimOperationOptions())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var keysOnly = scope.KeysOnlyOption();
                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();
                // actual.ID is the VM Name from GetVMInfoAsync and is placed directly into the WQL
                // filter.
                var computerSystem = scope.QueryInstances<MsvmComputerSystem>("Name = '" + actual.ID + "'").Single();
                var defineState = scope.Associations().MsvmSettingsDefineState.SettingData(computerSystem).OfType<CIMVirtualSystemSettingData>().Single();
                // componentSettings is read once before any change; later steps that rely on it,
                // such as NIC removal, see the state from before this method's own modifications.
                var componentSettings = scope.Associations().MsvmVirtualSystemSettingDataComponent.PartComponent(defineState).ToList();

                // Set CPU count

                var desiredCpus = NormalizeDesiredCpus(desired.CPUs);

                // Compares against the clamped value: e.g. 16 requested on a host with 8 logical
                // processors becomes 8, and nothing is sent if the VM already has 8.
                if (actual.CPUs != desiredCpus)
                {
                    var cpuSetting = componentSettings.OfType<MsvmProcessorSettingData>().Single();
                    cpuSetting.VirtualQuantity = (ulong)desiredCpus;
                    var (retval, job, _) = vmService.ModifyResourceSettings(Serialize(cpuSetting.AsCimInstance()));
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                // Set memory

                var memorySetting = scope.Associations().MsvmVirtualSystemSettingDataComponent
                    .PartComponent(defineState).OfType<MsvmMemorySettingData>().Single();
                // Memory is rewritten when dynamic memory is on or the size differs: with dynamic
                // memory off and 2048 MB configured, a request for 2048 does nothing, a request
                // for 4096 disables dynamic memory and sets 4096.
                if (memorySetting.DynamicMemoryEnabled.Value || (long)memorySetting.VirtualQuantity.Value != desired.MemoryMB)
                {
                    memorySetting.SetProperty(nameof(memorySetting.DynamicMemoryEnabled), false);
                    memorySetting.VirtualQuantity = (ulong)desired.MemoryMB;
                    var (retval, job, _) = vmService.ModifyResourceSettings(Serialize(memorySetting.AsCimInstance()));
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }


                // Verify scsi setup

                var scsiControllers = GetSyntheticScsiControllers(componentSettings).ToList();
                // Same layout rule GetVMInfoAsync enforces; an unexpected layout is reported
                // rather than repaired.
                if (scsiControllers.Count != 1)
                {
                    throw new InvalidVMConfigurationException("VM should have 1 scsi controller");
                }

                var controller0Drives = scope.Associations().MsvmResourceDependentOnResource.Dependent(scsiControllers[0], keysOnly).ToList();
                if (controller0Drives.Count != 2)
                {
                    throw new InvalidVMConfigurationException("SCSI controller0 should have 2 drives");
                }

                // A null VHDPath skips file handling and later leads SetDriveSourcePathAsync to
                // detach any disk image from the first drive.
                if(desired.VHDPath != null)
                {
                    if(!File.Exists(desired.VHDPath))
                    {
                        await CreateVHDXAsync(desired.VHDPath, desired.VHDSize);
                    }
                    else
                    {
                        var existingVHDInfo = GetVhdSettingData(desired.VHDPath);
                        // The file is only ever grown: an existing 60 GB disk with 64 GB requested
                        // is resized, while a request for 40 GB leaves it at 60 GB.
                        if(desired.VHDSize > existingVHDInfo.MaxInternalSize)
                        {
                            await ResizeVHDAsync(desired.VHDPath, desired.VHDSize);
                        }
                    }
                    // Runs for both new and existing files, after the file is known to exist at
                    // the desired size.
                    _vhdACLManager.SetVHDACLs(desired.VHDPath, actual.ID);
                }

                // Templates for a new ISO or VHD attachment are fetched up front because
                // SetDriveSourcePathAsync needs one only when a drive has no image attached yet.
                var storageAllocationCapabilities = scope.Associations().MsvmElementCapabilities.Capabilities(await GetISOResourcePoolAsync(scope), scope.KeysOnlyOption()).OfType<MsvmAllocationCapabilities>().First();
                var isoTemplate = scope.Associations().MsvmSettingsDefineCapabilities.PartComponent(storageAllocationCapabilities).OfType<MsvmStorageAllocationSettingData>().FirstOrDefault(d => d.InstanceID.EndsWith("Default"));

                var storageSettingCapabilities = scope.Associations().MsvmElementCapabilities.Capabilities(await GetVHDResourcePoolAsync(scope), scope.KeysOnlyOption()).OfType<MsvmAllocationCapabilities>().First();
                var vhdTemplate = scope.Associations().MsvmSettingsDefineCapabilities.PartComponent(storageSettingCapabilities).OfType<MsvmStorageAllocationSettingData>().FirstOrDefault(d => d.InstanceID.EndsWith("Default"));

                // Both drives are inspected concurrently; index 0 is the VHD drive and index 1 the
                // ISO drive, in the order created by CreateDefaultVMAsync.
                var setDriveTasks = new Task<(MsvmStorageAllocationSettingData, bool, bool)>[] {
                    SetDriveSourcePathAsync(controller0Drives[0], desired.VHDPath, vhdTemplate),
                    SetDriveSourcePathAsync(controller0Drives[1], desired.DockerDesktopISO, isoTemplate)
                };

                var toRemove = new List<MsvmStorageAllocationSettingData>();
                var toUpdate = new List<MsvmStorageAllocationSettingData>();
                var toCreate = new List<MsvmStorageAllocationSettingData>();

                var driveSettingsParts = await Task.WhenAll(setDriveTasks);

                // Each result is sorted into one batch: null means no change, isNew means a new
                // attachment, isEmpty means the existing attachment should be detached, otherwise
                // the path of an existing attachment is updated.
                foreach (var (driveSetting, isNew, isEmpty) in driveSettingsParts)
                {
                    if (driveSetting == null)
                    {
                        continue;
                    }
                    if (isNew)
                    {
                        toCreate.Add(driveSetting);
                    }
                    else if (isEmpty)
                    {
                        toRemove.Add(driveSetting);
                    }
                    else
                    {
                        toUpdate.Add(driveSetting);
                    }
                }

                // Batches are sent in the order remove, create, update, each waiting for its job
                // before the next starts.
                if (toRemove.Count > 0)
                {
                    var (retval, job) = vmService.RemoveResourceSettings(toRemove);
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                if (toCreate.Count > 0)
                {
                    var (retval, job, _) = vmService.AddResourceSettings(defineState, toCreate.Select(r => Serialize(r.InnerCimInstance)).ToArray());
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                if (toUpdate.Count > 0)
                {
                    var (retval, job, _) = vmService.ModifyResourceSettings(toUpdate.Select(r => Serialize(r.InnerCimInstance)).ToArray());
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                // remove all NICs

                var nicSettings = componentSettings.OfType<MsvmEthernetPortAllocationSettingData>().ToList();
                if (nicSettings.Count > 0)
                {
                    // Drops every ethernet port allocation; GetVMInfoAsync rejects a VM that still
                    // has one, so leaving them would make the next lookup throw.
                    var (retval, job) = vmService.RemoveResourceSettings(nicSettings);
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                var syntheticNicSettings = componentSettings.OfType<MsvmSyntheticEthernetPortSettingData>().ToList();
                if (syntheticNicSettings.Count > 0)
                {
                    var (retval, job) = vmService.RemoveResourceSettings(syntheticNicSettings);
                    await HandleMaybeAsyncJob(monitor, retval, job);
                }

                // remove the network switch

                await RemoveSwitchAsync(scope, monitor);
            }
        }

        /// <summary>
        /// Decides what to change on one drive so it points to path. Cases: no attachment and null
        /// path gives (null, false, false), nothing to do; no attachment and a path gives a copied
        /// template with isNew; an attachment and null path gives it back with isEmpty for removal;
        /// an attachment already at path gives nothing to do; otherwise the attachment gets the new
        /// path for an update.
        /// </summary>
        private async Task<(MsvmStorageAllocationSettingData setting, bool isNew, bool isEmpty)> SetDriveSourcePathAsync(
            CIMResourceAllocationSettingData driveSetting, string path, MsvmStorageAllocationSettingData isoOrVHDTemplate)
        {
            var scope = driveSetting.InfrastuctureObjectScope;
            bool isNew = false;
            var allocationSetting = await GetVHDOrIsoSettingAsync(driveSetting);

            if (allocationSetting == null)
            {
                if (path == null)
                {
                    return (null, false, false);
                }
                // Parent links the new attachment to the drive, in the same key format used when
                // drives are attached to the controller.
                allocationSetting = new MsvmStorageAllocationSettingData(scope, new CimInstance(isoOrVHDTemplate.InnerCimInstance));
                allocationSetting.Parent = new HyperVObjectKey(driveSetting).ToString();
                isNew = true;
            }
            if (path == null)
            {
                return (allocationSetting, false, true);
            }
            var hostResource = allocationSetting.HostResource;
            // Only the first HostResource entry is compared, e.g. an ISO already attached from the
            // same path returns no change.
            if (hostResource != null && hostResource.Length > 0 && allocationSetting.HostResource[0] == path)
            {
                return (null, false, false);
            }
            allocationSetting.HostResource = new string[] { path };
            return (allocationSetting, isNew, false);
        }

        /// <summary>
        /// Returns the first host path of the drive's disk or ISO attachment, or null when there is
        /// no attachment or it has no path.
        /// </summary>
        private async Task<string> GetDriveSourcePathAsync(CIMResourceAllocationSettingData driveSetting)
        {
            var allocationSetting = await GetVHDOrIsoSettingAsync(driveSetting);
            if (allocationSetting?.HostResource == null || allocationSetting.HostResource.Length == 0)
            {
                return null;
            }
            return allocationSetting.HostResource[0];
        }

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
        /// Looks up the primordial pool for a resource subtype by WQL with keys only; ToTask
        /// completes with the last pool the query yields, and an empty result surfaces as an
        /// exception when awaited.
        /// </summary>
        private Task<MsvmResourcePool> GetPrimordialResourcePoolAsync(IInfrastructureObjectScope scope, string resourceSubType)
        {
            return scope.QueryInstancesAsync<MsvmResourcePool>("Primordial = true AND ResourceSubType='" + resourceSubType + "'", scope.KeysOnlyOption()).ToTask();
        }

        /// <summary>
        /// Clamps the requested CPU count to the sum of logical processors over all host
        /// processors: with two processors of 4 logical each the limit is 8, so 12 becomes 8 and 4
        /// stays 4. Values below the limit, including zero or negatives, pass through unchanged.
        /// </summary>
        private int NormalizeDesiredCpus(int value)
        {
            using (var cimScope = _scopeProvider.CreateRootCimV2())
            {
                var physicalCpus = cimScope.EnumerateInstances<SimCim.Root.V2.Win32Processor>().Sum(p => (long)p.NumberOfLogicalProcessors.Value);
                if (value > physicalCpus)
                    return (int)physicalCpus;
                return value;
            }
        }

        /// <summary>
        /// Returns the Name of the single VM summary matching the Docker VM name, null when there
        /// is none, and throws when there are several.
        /// </summary>
        public string GetVMID()
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            {
                var instances = scope.QueryInstances<MsvmSummaryInformation>("ElementName = 'DockerDesktopVM'").ToList();
                if (instances.Count == 0)
                    return null;

                if (instances.Count > 1)
                    throw new MultipleVMFoundException();

                return instances[0].Name;
            }
        }

        /// <summary>
        /// Reads the Docker VM's ID, status, CPU count, memory, VHD path and ISO path. Returns null
        /// when no VM exists, throws MultipleVMFoundException for duplicates, and throws
        /// InvalidVMConfigurationException when the VM has a NIC or its SCSI layout is not exactly
        /// one controller with two drives.
        /// </summary>
        private async Task<DockerVMInfo> GetVMInfoAsync()
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            {
                var instances = scope.QueryInstances<MsvmSummaryInformation>("ElementName = 'DockerDesktopVM'").ToList();
                if (instances.Count == 0)
                    return null;

                if (instances.Count > 1)
                    throw new MultipleVMFoundException();

                var instance = instances[0];

                var info = new DockerVMInfo
                {
                    ID = instance.Name,
                    Status = (VMStatus)instance.EnabledState.GetValueOrDefault(),
                    CPUs = instance.NumberOfProcessors ?? 0
                };

                var computerSystem = scope.Associations().MsvmComputerSystemSummaryInformation.Antecedent(instance).SingleOrDefault();

                if (computerSystem == null)
                {
                    throw new InvalidVMConfigurationException("can't access the vm computer system node");

                }
                
                var defineState = scope.Associations().MsvmSettingsDefineState.SettingData(computerSystem).SingleOrDefault();

                if (defineState == null)
                {
                    throw new InvalidVMConfigurationException("can't access the vm computer define setting state");
                }
                // Keys-only is enough for the drives because they are only used as starting points
                // for association lookups.
                var getPredefinedOnly = scope.KeysOnlyOption();

                var componentSettings = scope.Associations().MsvmVirtualSystemSettingDataComponent
                    .PartComponent((CIMVirtualSystemSettingData)defineState).ToList();

                var memorySetting = componentSettings.OfType<MsvmMemorySettingData>().Single();
                // VirtualQuantity is stored as the memory size in MB, matching how
                // ConfigureVMAsync writes desired.MemoryMB.
                info.MemoryMB = (int)(memorySetting.VirtualQuantity ?? 0);

                var nicSettings = componentSettings.OfType<MsvmEthernetPortAllocationSettingData>().ToList();
                if (nicSettings.Count > 0)
                {
                    throw new InvalidVMConfigurationException("VM has an ethernet port allocated");
                }

                var scsiControllers = GetSyntheticScsiControllers(componentSettings).ToList();
                if (scsiControllers.Count != 1)
                {
                    throw new InvalidVMConfigurationException("VM should have 1 scsi controller1");
                }

                var controller0Drives = scope.Associations().MsvmResourceDependentOnResource.Dependent(scsiControllers[0], getPredefinedOnly).ToList();
                if (controller0Drives.Count != 2)
                {
                    throw new InvalidVMConfigurationException("SCSI controller0 should have 2 drives");
                }

                // Both paths are read concurrently and written into info by continuations;
                // awaiting both before returning ensures info is complete, and a failed read
                // rethrows through t.Result.
                var vhdTask = GetDriveSourcePathAsync(controller0Drives[0]).ContinueWith(t => info.VHDPath = t.Result);
                var isoTask = GetDriveSourcePathAsync(controller0Drives[1]).ContinueWith(t => info.DockerDesktopISO = t.Result);

                await Task.WhenAll(vhdTask, isoTask);

                return info;
            }
        }

        /// <summary>
        /// Requests a state change for every running computer system found under the Docker VM
        /// name. The target is VMStatus.Stopped, or VMStatus.ForceShutdown when turnOff is false
        /// and the guest's shutdown component is enabled.
        /// </summary>
        public async Task StopVMAsync(bool turnOff)
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var instances = scope.QueryInstances<MsvmSummaryInformation>("ElementName = 'DockerDesktopVM'").ToList();

                var computerSystems = instances.SelectMany(s => scope.Associations().MsvmComputerSystemSummaryInformation.Antecedent(s));

                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();

                foreach (var system in computerSystems)
                {
                    // Systems not in the enabled state are skipped, so stopping an already stopped
                    // VM sends nothing.
                    if (system.EnabledState == 2) //EnabledState == Enabled
                    {
                        var desiredState = VMStatus.Stopped;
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
        /// Requests state 2, the enabled state also tested in StopVMAsync, for every matching
        /// computer system not already in it, waiting for each job in turn.
        /// </summary>
        public async Task StartVMAsync()
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var instances = scope.QueryInstances<MsvmSummaryInformation>("ElementName = 'DockerDesktopVM'").ToList();

                var computerSystems = instances.SelectMany(s => scope.Associations().MsvmComputerSystemSummaryInformation.Antecedent(s));

                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();

                foreach (var system in computerSystems)
                {
                    if (system.EnabledState != 2) //EnabledState != Enabled
                    {
                        var (retval, job) = system.RequestStateChange((ushort)2);

                        await HandleMaybeAsyncJob(monitor, retval, job);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the VM's defined settings include a shutdown component whose
        /// EnabledState is 2; a missing definition or component gives false.
        /// </summary>
        private bool IsShutdownServiceRunning(CIMComputerSystem system)
        {
            var definition = system.InfrastuctureObjectScope.Associations().MsvmSettingsDefineState
                .SettingData(system).SingleOrDefault();
            if (definition == null)
            {
                return false;
            }

            var shutdownService = system.InfrastuctureObjectScope.Associations().MsvmVirtualSystemSettingDataComponent
                .PartComponent((CIMVirtualSystemSettingData)definition).OfType<MsvmShutdownComponentSettingData>().FirstOrDefault();
            if (shutdownService == null)
            {
                return false;
            }
            return shutdownService.EnabledState == 2; // EnabledState == Enabled
        }

        /// <summary>
        /// Destroys every computer system found under the Docker VM name, first requesting state 3
        /// for systems that are enabled, and waits for each job. When removeSwitch is true the
        /// switch is removed afterwards; errors from that step are logged and not rethrown, while
        /// errors while destroying the VM propagate.
        /// </summary>
        public async Task RemoveVMAsync(bool removeSwitch)
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var instances = scope.QueryInstances<MsvmSummaryInformation>("ElementName = 'DockerDesktopVM'").ToList();

                var computerSystems = instances.SelectMany(s => scope.Associations().MsvmComputerSystemSummaryInformation.Antecedent(s));

                var vmService = scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single();

                foreach (var system in computerSystems)
                {
                    if (system.EnabledState == 2) //EnabledState == Enabled
                    {
                        var (retval, job) = system.RequestStateChange((ushort)3);

                        await HandleMaybeAsyncJob(monitor, retval, job);
                    }
                    var (retval2, job2) = vmService.DestroySystem(system);
                    await HandleMaybeAsyncJob(monitor, retval2, job2);
                }
                
                if (removeSwitch)
                {
                    try
                    {
                        await RemoveSwitchAsync(scope, monitor);
                    }
                    catch(Exception ex)
                    {
                        _logger.Warning(string.Format("Exception while removing vm switch (swallowing as it does not affect operations): {0}", ex));
                    }
                }
            }
        }

        /// <summary>
        /// Removes the IP addresses of host adapters behind internal ports named with SwitchName,
        /// then destroys every switch with that name. The addresses are deleted in the host's
        /// standard CIM namespace, not through Hyper-V.
        /// </summary>
        private async Task RemoveSwitchAsync(IInfrastructureObjectScope scope, HyperVTaskMonitor monitor)
        {
            // Find existing VM Networks

            var vmswitches = scope.QueryInstances<MsvmVirtualEthernetSwitch>(@"ElementName = '" + SwitchName + "'");
            var internalPorts = scope.QueryInstances<MsvmInternalEthernetPort>(@"ElementName = '" + SwitchName + "'");

            var switchService = scope.EnumerateInstances<MsvmVirtualEthernetSwitchManagementService>().Single();

            foreach (var port in internalPorts)
            {
                // The body runs when DeviceID starts with the "Microsoft:" prefix; the other
                // comparison result skips the port.
                if(!(port.DeviceID?.StartsWith("Microsoft:") == false))
                {
                    using (var hostScope = _scopeProvider.CreateRootStandardCimV2())
                    {
                        // Substring(10) drops the 10-character "Microsoft:" prefix, and the
                        // remainder is wrapped in braces to form the host adapter's DeviceID
                        // filter.
                        var adapters = hostScope.QueryInstances<SimCim.Root.StandardCimV2.MSFTNetAdapter>("DeviceID = '{" + port.DeviceID.Substring(10) + "}'");

                        // Walks adapter to IP interface to IP address through the two association
                        // classes and materializes the list before deleting anything.
                        var ips = adapters.SelectMany(
                            a => new SimCim.Root.StandardCimV2.MSFTNetIPInterfaceAdapterAssociation(a.InfrastuctureObjectScope)
                            .Antecedent(a)).SelectMany(
                            i => new SimCim.Root.StandardCimV2.MSFTNetIPInterfaceIPAddressAssociation(i.InfrastuctureObjectScope)
                            .Dependent(i)).ToList();

                        foreach (var ip in ips)
                        {
                            hostScope.CimSession.DeleteInstance(ip.AsCimInstance());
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
        /// Picks the synthetic SCSI controllers from a VM's component settings by ResourceSubType.
        /// </summary>
        private IEnumerable<MsvmResourceAllocationSettingData> GetSyntheticScsiControllers(IEnumerable<CIMManagedElement> vmDefineStateElements)
        {
            return vmDefineStateElements.OfType<MsvmResourceAllocationSettingData>().Where(r => r.ResourceSubType == @"Microsoft:Hyper-V:Synthetic SCSI Controller");
        }

        private IEnumerable<MsvmResourceAllocationSettingData> GetConnectedDriveSettings(MsvmResourceAllocationSettingData scsiControllerSetting)
        {
            return scsiControllerSetting.InfrastuctureObjectScope.Associations().MsvmResourceDependentOnResource
                .Dependent(scsiControllerSetting).OfType<MsvmResourceAllocationSettingData>();
        }

        /// <summary>
        /// Finds the disk or ISO attachment that depends on the drive; SingleOrDefaultAsync yields
        /// null when there is none and an error when there are several.
        /// </summary>
        private Task<MsvmStorageAllocationSettingData> GetVHDOrIsoSettingAsync(CIMResourceAllocationSettingData driveSetting)
        {
            return driveSetting.InfrastuctureObjectScope.Associations().MsvmResourceDependentOnResource.DependentAsync(driveSetting)
                .OfType<MsvmStorageAllocationSettingData>().SingleOrDefaultAsync().ToTask();
        }

        /// <summary>
        /// Returns the ElementName of the switch the VM's single ethernet port points to, null when
        /// there is no port or no host resource, and throws for more than one port or more than one
        /// host resource.
        /// </summary>
        private string GetConnectedSwitchName(IEnumerable<CIMManagedElement> vmDefineStateElements)
        {
            var enetSettings = vmDefineStateElements.OfType<MsvmEthernetPortAllocationSettingData>().ToList();
            if (enetSettings.Count > 1)
            {
                throw new InvalidVMConfigurationException("VM has more than 1 ethernet port allocated");
            }
            if (enetSettings.Count == 0)
            {
                return null;
            }
            var enetSetting = enetSettings[0];
            if (enetSetting.HostResource == null || enetSetting.HostResource.Length == 0)
            {
                return null;
            }
            if (enetSetting.HostResource.Length > 1)
            {
                throw new InvalidVMConfigurationException("Ethernet port references multiple elements");
            }
            // The host resource holds a Hyper-V object key in string form, which is parsed and
            // resolved back to the switch instance.
            var vmswitch = (MsvmVirtualEthernetSwitch)HyperVObjectKey.Parse(enetSetting.HostResource[0]).GetInfrastructureObject(enetSetting.InfrastuctureObjectScope);
            return vmswitch.ElementName;
        }

        /// <summary>
        /// Central handling of management method results: SuccessRetval returns at once,
        /// AsyncRetval waits for the job through the monitor and checks its final state, and any
        /// other value throws with that value in the message.
        /// </summary>
        private async Task HandleMaybeAsyncJob(HyperVTaskMonitor taskMonitor, uint retval, CIMConcreteJob job)
        {
            if (retval == SuccessRetval)
                return;

            if (retval == AsyncRetval)
            {
                var updatedJob = await taskMonitor.AwaitableFor(job).WaitForCompletionOrFailureAsync();

                HandleUpdatedJob(updatedJob);

                return;
            }
            throw new InvalidOperationException("Operation failed with result " + retval);
        }

        /// <summary>
        /// Compacts the VHD currently attached to the VM in the given mode; returns without action
        /// when there is no VM or no VHD path.
        /// </summary>
        public async Task CompactVHDAsync(CompactVHDMode mode)
        {
            var vmInfo = await GetVMInfoAsync();
            var vhdPath = vmInfo?.VHDPath;

            if (vhdPath == null)
            {
                return;
            }

            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var imageManagementService = scope.EnumerateInstances<MsvmImageManagementService>().First();
                var (retval, job) = imageManagementService.CompactVirtualHardDisk((ushort)mode, vhdPath);

                await HandleMaybeAsyncJob(monitor, retval, job);
            }
        }

        /// <summary>
        /// Creates a new virtual disk file at path with the given maximum size, built from an empty
        /// Msvm_VirtualHardDiskSettingData class instance.
        /// </summary>
        public async Task CreateVHDXAsync(string path, ulong size)
        {
            using (var scope = _scopeProvider.CreateRootVirtualizationV2())
            using (var monitor = new HyperVTaskMonitor(scope))
            {
                var imageManagementService = scope.EnumerateInstances<MsvmImageManagementService>().First();
                var hardDiskSpec = new MsvmVirtualHardDiskSettingData(scope, new CimInstance(scope.CimSession.GetClass("root/virtualization/v2", "Msvm_VirtualHardDiskSettingData")));
                // 1024 * 1024 sets a block size of 1,048,576 bytes.
                hardDiskSpec.BlockSize = 1024 * 1024;
                // The file name without extension becomes the disk's element name, e.g.
                // C:\vm\disk.vhdx gives disk.
                hardDiskSpec.ElementName = Path.GetFileNameWithoutExtension(path);
                hardDiskSpec.Format = (ushort)3;
                hardDiskSpec.MaxInternalSize = size;
                hardDiskSpec.Path = path;
                hardDiskSpec.Type = (ushort)3;

                using (var serializer = CimSerializer.Create("MI_XML", 0))
                {
                    // Serialized the same way as in Serialize, inline here.
                    var settingsSerialized = Encoding.Unicode.GetString(serializer.Serialize(hardDiskSpec.AsCimInstance(), InstanceSerializationOptions.None));
                    var (retval, job) = imageManagementService.CreateVirtualHardDisk(settingsSerialized);

                    await HandleMaybeAsyncJob(monitor, retval, job);
                }
            }
        }

        /// <summary>
        /// Accepts a finished job only when JobState equals JobCompleted; a missing JobState counts
        /// as 0 and so fails. Failures throw with the job's ErrorDescription when present,
        /// otherwise with the numeric state.
        /// </summary>
        private static void HandleUpdatedJob(CIMConcreteJob updatedJob)
        {
            if (updatedJob == null)
                throw new ArgumentNullException(nameof(updatedJob));

            var jobState = updatedJob.JobState ?? 0;
            if (jobState == JobCompleted)
                return;

            if(updatedJob.ErrorDescription != null)
                throw new InvalidOperationException("job failed with message: " + updatedJob.ErrorDescription);

            throw new InvalidOperationException("job failed without details. State is " + jobState);
        }
    }
}
