// Stand-in for SimCim's generated wrappers of the Hyper-V (root/virtualization/v2), root/cimv2 and
// root/standardcimv2 classes: only the properties, methods and associations that the Hyper-V code
// uses. Methods and associations are answered by the in-memory Hyper-V (InMemoryHyperV.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using SimCim.Core;

namespace SimCim.Root.Virtualization.V2
{
    public enum ImageFormat : ushort
    {
        /// <summary>
        /// Hyper-V's Format property also defines VHDSet (4), which this stub leaves out.
        /// </summary>
        VHD = 2,
        VHDX = 3
    }

    public enum VirtualDiskType : ushort
    {
        /// <summary>
        /// Hyper-V's Type property also defines Fixed (2) and Differencing (4); this stub lists
        /// only Dynamic.
        /// </summary>
        Dynamic = 3
    }

    public class InstanceModificationEvent
    {
        public InstanceModificationEvent(CimInstance targetInstance)
        {
            TargetInstance = targetInstance;
        }

        public CimInstance TargetInstance { get; }
    }

    public class CIMManagedElement : InfrastructureObject
    {
        public CIMManagedElement()
        {
        }

        public CIMManagedElement(IInfrastructureObjectScope scope, CimInstance instance) : base(scope, instance)
        {
        }

        public string ElementName { get => Get<string>(); set => Set(value); }
        public string InstanceID { get => Get<string>(); set => Set(value); }
    }

    public class CIMConcreteJob : CIMManagedElement
    {
        public ushort? JobState => Get<ushort?>();
        public string ErrorDescription => Get<string>();
    }

    public class MsvmConcreteJob : CIMConcreteJob
    {
    }

    public class CIMComputerSystem : CIMManagedElement
    {
        public string Name => Get<string>();
        public ushort? EnabledState => Get<ushort?>();

        public (uint, CIMConcreteJob) RequestStateChange(ushort requestedState)
        {
            var (retval, job) = Host.RequestStateChange(InnerCimInstance, requestedState);
            return (retval, Wrap<CIMConcreteJob>(job));
        }
    }

    public class MsvmComputerSystem : CIMComputerSystem
    {
    }

    public class MsvmVirtualEthernetSwitch : CIMComputerSystem
    {
    }

    public class MsvmSummaryInformation : CIMManagedElement
    {
        public string Name => Get<string>();
        public ushort? EnabledState => Get<ushort?>();
        public ushort? NumberOfProcessors => Get<ushort?>();
    }

    public class MsvmInternalEthernetPort : CIMManagedElement
    {
        public string DeviceID => Get<string>();
    }

    public class CIMSettingData : CIMManagedElement
    {
        public CIMSettingData()
        {
        }

        public CIMSettingData(IInfrastructureObjectScope scope, CimInstance instance) : base(scope, instance)
        {
        }
    }

    public class CIMVirtualSystemSettingData : CIMSettingData
    {
        public CIMVirtualSystemSettingData()
        {
        }

        public CIMVirtualSystemSettingData(IInfrastructureObjectScope scope, CimInstance instance) : base(scope, instance)
        {
        }

        public ushort? AutomaticStartupAction { get => Get<ushort?>(); set => Set(value); }
        public ushort? AutomaticShutdownAction { get => Get<ushort?>(); set => Set(value); }
    }

    public class MsvmVirtualSystemSettingData : CIMVirtualSystemSettingData
    {
        public MsvmVirtualSystemSettingData()
        {
        }

        public MsvmVirtualSystemSettingData(IInfrastructureObjectScope scope, CimInstance instance) : base(scope, instance)
        {
        }

        public bool? SecureBootEnabled { get => Get<bool?>(); set => Set(value); }
    }

    public class CIMResourceAllocationSettingData : CIMSettingData
    {
        public CIMResourceAllocationSettingData()
        {
        }

        public CIMResourceAllocationSettingData(IInfrastructureObjectScope scope, CimInstance instance) : base(scope, instance)
        {
        }

        public string ResourceSubType => Get<string>();
        public string Parent { get => Get<string>(); set => Set(value); }
        public string AddressOnParent { get => Get<string>(); set => Set(value); }
        public string[] HostResource { get => Get<string[]>(); set => Set(value); }
        public ulong? VirtualQuantity { get => Get<ulong?>(); set => Set(value); }
    }

    public class MsvmResourceAllocationSettingData : CIMResourceAllocationSettingData
    {
        public MsvmResourceAllocationSettingData()
        {
        }

        public MsvmResourceAllocationSettingData(IInfrastructureObjectScope scope, CimInstance instance) : base(scope, instance)
        {
        }
    }

    public class MsvmStorageAllocationSettingData : CIMResourceAllocationSettingData
    {
        public MsvmStorageAllocationSettingData()
        {
        }

        public MsvmStorageAllocationSettingData(IInfrastructureObjectScope scope, CimInstance instance) : base(scope, instance)
        {
        }
    }

    public class MsvmProcessorSettingData : CIMResourceAllocationSettingData
    {
    }

    public class MsvmMemorySettingData : CIMResourceAllocationSettingData
    {
        public bool? DynamicMemoryEnabled => Get<bool?>();
    }

    public class MsvmEthernetPortAllocationSettingData : CIMResourceAllocationSettingData
    {
    }

    public class MsvmSyntheticEthernetPortSettingData : CIMResourceAllocationSettingData
    {
    }

    public class MsvmShutdownComponentSettingData : CIMSettingData
    {
        public ushort? EnabledState => Get<ushort?>();
    }

    public class MsvmVirtualHardDiskSettingData : CIMSettingData
    {
        public MsvmVirtualHardDiskSettingData()
        {
        }

        public MsvmVirtualHardDiskSettingData(IInfrastructureObjectScope scope, CimInstance instance) : base(scope, instance)
        {
        }

        public uint? BlockSize { get => Get<uint?>(); set => Set(value); }
        public ushort? Format { get => Get<ushort?>(); set => Set(value); }
        public ulong? MaxInternalSize { get => Get<ulong?>(); set => Set(value); }
        public string Path { get => Get<string>(); set => Set(value); }
        public ushort? Type { get => Get<ushort?>(); set => Set(value); }
    }

    public class MsvmResourcePool : CIMManagedElement
    {
    }

    public class MsvmAllocationCapabilities : CIMManagedElement
    {
    }

    public class MsvmVirtualSystemManagementCapabilities : CIMManagedElement
    {
    }

    public class MsvmVirtualSystemManagementService : CIMManagedElement
    {
        /// <summary>
        /// Only systemSettings reaches the in-memory Hyper-V, and referenceConfiguration and
        /// resourceSettings are ignored. Hyper-V's DefineSystem also creates the resources passed
        /// in ResourceSettings, so callers here must add them afterwards with AddResourceSettings.
        /// </summary>
        public (uint, CIMConcreteJob, CIMComputerSystem) DefineSystem(CIMVirtualSystemSettingData referenceConfiguration, string[] resourceSettings, string systemSettings)
        {
            var (retval, job, system) = Host.DefineSystem(systemSettings);
            return (retval, Wrap<CIMConcreteJob>(job), Wrap<CIMComputerSystem>(system));
        }

        public (uint, CIMConcreteJob) DestroySystem(CIMComputerSystem affectedSystem)
        {
            var (retval, job) = Host.DestroySystem(affectedSystem.InnerCimInstance);
            return (retval, Wrap<CIMConcreteJob>(job));
        }

        public (uint, CIMConcreteJob, IEnumerable<CIMResourceAllocationSettingData>) AddResourceSettings(CIMVirtualSystemSettingData affectedConfiguration, string[] resourceSettings)
        {
            var (retval, job, added) = Host.AddResourceSettings(affectedConfiguration.InnerCimInstance, resourceSettings);
            return (retval, Wrap<CIMConcreteJob>(job), Wrap<CIMResourceAllocationSettingData>(added));
        }

        public (uint, CIMConcreteJob) ModifySystemSettings(string systemSettings)
        {
            var (retval, job, _) = Host.ModifySettings(new[] { systemSettings });
            return (retval, Wrap<CIMConcreteJob>(job));
        }

        public (uint, CIMConcreteJob, IEnumerable<CIMResourceAllocationSettingData>) ModifyResourceSettings(string[] resourceSettings)
        {
            var (retval, job, modified) = Host.ModifySettings(resourceSettings);
            return (retval, Wrap<CIMConcreteJob>(job), Wrap<CIMResourceAllocationSettingData>(modified));
        }

        public (uint, CIMConcreteJob) RemoveResourceSettings(IEnumerable<CIMResourceAllocationSettingData> resourceSettings)
        {
            var (retval, job) = Host.RemoveResourceSettings(resourceSettings.Select(r => r.InnerCimInstance));
            return (retval, Wrap<CIMConcreteJob>(job));
        }
    }

    public class MsvmVirtualEthernetSwitchManagementService : CIMManagedElement
    {
        public (uint, CIMConcreteJob) DestroySystem(CIMComputerSystem affectedSystem)
        {
            var (retval, job) = Host.DestroySystem(affectedSystem.InnerCimInstance);
            return (retval, Wrap<CIMConcreteJob>(job));
        }
    }

    public class MsvmImageManagementService : CIMManagedElement
    {
        public (uint, CIMConcreteJob) CreateVirtualHardDisk(string virtualDiskSettingData)
        {
            var (retval, job) = Host.CreateVirtualHardDisk(virtualDiskSettingData);
            return (retval, Wrap<CIMConcreteJob>(job));
        }

        /// <summary>
        /// The job is always null here because the in-memory host answers at once, whereas
        /// Hyper-V's GetVirtualHardDiskSettingData can return a job as well.
        /// </summary>
        public (uint, CIMConcreteJob, string) GetVirtualHardDiskSettingData(string path)
        {
            var (retval, settingData) = Host.GetVirtualHardDiskSettingData(path);
            return (retval, null, settingData);
        }

        public (uint, CIMConcreteJob) ResizeVirtualHardDisk(ulong maxInternalSize, string path)
        {
            var (retval, job) = Host.ResizeVirtualHardDisk(path, maxInternalSize);
            return (retval, Wrap<CIMConcreteJob>(job));
        }

        public (uint, CIMConcreteJob) CompactVirtualHardDisk(ushort mode, string path)
        {
            var (retval, job) = Host.CompactVirtualHardDisk(path, mode);
            return (retval, Wrap<CIMConcreteJob>(job));
        }
    }

    public class Associations
    {
        public Associations(IInfrastructureObjectScope scope)
        {
            MsvmComputerSystemSummaryInformation = new MsvmComputerSystemSummaryInformationAssociation(scope);
            MsvmElementCapabilities = new MsvmElementCapabilitiesAssociation(scope);
            MsvmSettingsDefineCapabilities = new MsvmSettingsDefineCapabilitiesAssociation(scope);
            MsvmAffectedJobElement = new MsvmAffectedJobElementAssociation(scope);
            MsvmSettingsDefineState = new MsvmSettingsDefineStateAssociation(scope);
            MsvmVirtualSystemSettingDataComponent = new MsvmVirtualSystemSettingDataComponentAssociation(scope);
            MsvmResourceDependentOnResource = new MsvmResourceDependentOnResourceAssociation(scope);
        }

        public MsvmComputerSystemSummaryInformationAssociation MsvmComputerSystemSummaryInformation { get; }
        public MsvmElementCapabilitiesAssociation MsvmElementCapabilities { get; }
        public MsvmSettingsDefineCapabilitiesAssociation MsvmSettingsDefineCapabilities { get; }
        public MsvmAffectedJobElementAssociation MsvmAffectedJobElement { get; }
        public MsvmSettingsDefineStateAssociation MsvmSettingsDefineState { get; }
        public MsvmVirtualSystemSettingDataComponentAssociation MsvmVirtualSystemSettingDataComponent { get; }
        public MsvmResourceDependentOnResourceAssociation MsvmResourceDependentOnResource { get; }
    }

    public class MsvmComputerSystemSummaryInformationAssociation : Association
    {
        public MsvmComputerSystemSummaryInformationAssociation(IInfrastructureObjectScope scope) : base(scope, "Msvm_ComputerSystemSummaryInformation") { }
        public IEnumerable<CIMComputerSystem> Antecedent(MsvmSummaryInformation dependent) => Follow<CIMComputerSystem>(dependent);
    }

    public class MsvmElementCapabilitiesAssociation : Association
    {
        public MsvmElementCapabilitiesAssociation(IInfrastructureObjectScope scope) : base(scope, "Msvm_ElementCapabilities") { }
        /// <summary>
        /// options is ignored here, so any operation options the caller sets have no effect, unlike
        /// a real CIM association query, where they go with the operation.
        /// </summary>
        public IEnumerable<CIMManagedElement> Capabilities(CIMManagedElement element, CimOperationOptions options = null) => Follow<CIMManagedElement>(element);
    }

    public class MsvmSettingsDefineCapabilitiesAssociation : Association
    {
        public MsvmSettingsDefineCapabilitiesAssociation(IInfrastructureObjectScope scope) : base(scope, "Msvm_SettingsDefineCapabilities") { }
        public IEnumerable<CIMManagedElement> PartComponent(CIMManagedElement groupComponent) => Follow<CIMManagedElement>(groupComponent);
    }

    public class MsvmAffectedJobElementAssociation : Association
    {
        public MsvmAffectedJobElementAssociation(IInfrastructureObjectScope scope) : base(scope, "Msvm_AffectedJobElement") { }
        public IEnumerable<CIMManagedElement> AffectedElement(CIMConcreteJob affectingElement) => Follow<CIMManagedElement>(affectingElement);
    }

    public class MsvmSettingsDefineStateAssociation : Association
    {
        public MsvmSettingsDefineStateAssociation(IInfrastructureObjectScope scope) : base(scope, "Msvm_SettingsDefineState") { }
        /// <summary>
        /// As with Capabilities, options is ignored in this stub.
        /// </summary>
        public IEnumerable<CIMSettingData> SettingData(CIMManagedElement managedElement, CimOperationOptions options = null) => Follow<CIMSettingData>(managedElement);
    }

    public class MsvmVirtualSystemSettingDataComponentAssociation : Association
    {
        public MsvmVirtualSystemSettingDataComponentAssociation(IInfrastructureObjectScope scope) : base(scope, "Msvm_VirtualSystemSettingDataComponent") { }
        public IEnumerable<CIMManagedElement> PartComponent(CIMVirtualSystemSettingData groupComponent) => Follow<CIMManagedElement>(groupComponent);
    }

    public class MsvmResourceDependentOnResourceAssociation : Association
    {
        public MsvmResourceDependentOnResourceAssociation(IInfrastructureObjectScope scope) : base(scope, "Msvm_ResourceDependentOnResource") { }
        /// <summary>
        /// options is ignored here too; every related instance comes back, whatever the options ask
        /// for.
        /// </summary>
        public IEnumerable<CIMResourceAllocationSettingData> Dependent(CIMResourceAllocationSettingData antecedent, CimOperationOptions options = null) => Follow<CIMResourceAllocationSettingData>(antecedent);
        /// <summary>
        /// The results come from the synchronous Dependent, enumerated when the observable is
        /// subscribed, rather than from an asynchronous CIM query.
        /// </summary>
        public IObservable<CIMResourceAllocationSettingData> DependentAsync(CIMResourceAllocationSettingData antecedent) => Dependent(antecedent).ToObservable();
    }
}

namespace SimCim.Root.V2
{
    public class Win32ComputerSystem : InfrastructureObject
    {
        public bool? HypervisorPresent => Get<bool?>();
    }

    public class Win32Processor : InfrastructureObject
    {
        public uint? NumberOfLogicalProcessors => Get<uint?>();
    }
}

namespace SimCim.Root.StandardCimV2
{
    public class MSFTNetAdapter : InfrastructureObject
    {
        public string DeviceID => Get<string>();
    }

    public class MSFTNetIPInterface : InfrastructureObject
    {
    }

    public class MSFTNetIPAddress : InfrastructureObject
    {
    }

    public class MSFTNetIPInterfaceAdapterAssociation : Association
    {
        public MSFTNetIPInterfaceAdapterAssociation(IInfrastructureObjectScope scope) : base(scope, "MSFT_NetIPInterfaceAdapter") { }
        public IEnumerable<MSFTNetIPInterface> Antecedent(MSFTNetAdapter dependent) => Follow<MSFTNetIPInterface>(dependent);
    }

    public class MSFTNetIPInterfaceIPAddressAssociation : Association
    {
        public MSFTNetIPInterfaceIPAddressAssociation(IInfrastructureObjectScope scope) : base(scope, "MSFT_NetIPInterfaceIPAddress") { }
        public IEnumerable<MSFTNetIPAddress> Dependent(MSFTNetIPInterface antecedent) => Follow<MSFTNetIPAddress>(antecedent);
    }
}
