/*
 * Tests HyperVInfrastructure against the in-memory Hyper-V, using the instance from the shared
 * container. Each test begins by removing any existing VM. The VM is read back through the class's
 * private GetVMInfoAsync, called by reflection, and WMI objects are inspected directly through
 * SimCim scopes. A hand-made scope feeds job events to HyperVTaskMonitor to check how waiting ends
 * when the event stream fails or completes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Docker.Backend.HyperV;
using Docker.Stubs.HyperV;
using SimCim.Core;
using SimCim.Root.Virtualization.V2;
using Xunit;

namespace Docker.Tests.Backend
{
    /// <summary>
    /// HyperV/HyperVInfrastructure.cs on the in-memory Hyper-V.
    /// </summary>
    [Collection("backend")]
    public class HyperVInfrastructureTests
    {
        private readonly HyperVInfrastructure _infrastructure;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _folder = BackendService.NewFolder();

        public HyperVInfrastructureTests(BackendService service)
        {
            _infrastructure = (HyperVInfrastructure)service.Container.Resolve<IHyperVInfrastructure>();
            // A constructor cannot await, so Wait blocks until the removal finishes.
            _infrastructure.RemoveVMAsync(true).Wait();
        }

        /// <summary>
        /// The VM as the infrastructure itself reads it back (it checks one SCSI controller with two
        /// drives and no network port).
        /// </summary>
        private Task<DockerVMInfo> InfoAsync()
        {
            // GetMethod returns null if the method is renamed or its binding changes, and the call
            // then fails with a NullReferenceException. Invoke passes no arguments and returns the
            // Task untyped, so it is cast back.
            return (Task<DockerVMInfo>)typeof(HyperVInfrastructure).GetMethod("GetVMInfoAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(_infrastructure, null);
        }

        /// <summary>
        /// VHDSize is 1 &lt;&lt; 30 bytes, which is 1 GiB. A null vhd means no disk, so the VM
        /// reads back with a null VHDPath.
        /// </summary>
        private VMCreationOptions Options(int cpus, int memory, string vhd = null) =>
            new VMCreationOptions { CPUs = cpus, MemoryMB = memory, VHDPath = vhd, VHDSize = 1UL << 30, DockerDesktopISO = Path.Combine(_folder, "docker.iso") };

        [Fact]
        public async Task CreateThenConfigureOnlyChangesWhatIsAsked()
        {
            await _infrastructure.CreateOrConfigureDockerVMAsync(Options(1, 1536));
            var created = await InfoAsync();
            Assert.Equal(_infrastructure.GetVMID(), created.ID);
            Assert.Equal(1, created.CPUs);
            Assert.Equal(1536, created.MemoryMB);
            Assert.Null(created.VHDPath);
            Assert.Equal(Path.Combine(_folder, "docker.iso"), created.DockerDesktopISO);
            Assert.Equal(VMStatus.Stopped, created.Status);

            await _infrastructure.CreateOrConfigureDockerVMAsync(Options(64, 4096));
            var configured = await InfoAsync();
            Assert.Equal(created.ID, configured.ID);
            // The CPU count is capped at the host's processor count; asking for 64 on an 8-core
            // host gives 8.
            Assert.Equal(Math.Min(64, Environment.ProcessorCount), configured.CPUs);
            Assert.Equal(4096, configured.MemoryMB);
            Assert.Equal(created.DockerDesktopISO, configured.DockerDesktopISO);
        }

        [Fact]
        public async Task WithADiskTheVhdxIsMadeThenTheAclStepMeetsMono()
        {
            var vhd = Path.Combine(_folder, "DockerDesktop.vhdx");

            // With a disk path, creation goes as far as making the vhdx at the requested 1 GiB and
            // then throws at the ACL step. The assertion after it shows the disk already exists.
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => _infrastructure.CreateOrConfigureDockerVMAsync(Options(1, 1024, vhd)));
            Assert.Equal(1UL << 30, _infrastructure.GetVhdSettingData(vhd).MaxInternalSize);

            // 2UL << 30 is 2 GiB, double the size used at creation.
            await _infrastructure.ResizeVHDAsync(vhd, 2UL << 30);
            Assert.Equal(2UL << 30, _infrastructure.GetVhdSettingData(vhd).MaxInternalSize);
            // Resizing a disk that does not exist throws InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _infrastructure.ResizeVHDAsync(Path.Combine(_folder, "missing.vhdx"), 1));
        }

        [Fact]
        public async Task RemoveTakesTheVMAndTheSwitch()
        {
            await _infrastructure.CreateOrConfigureDockerVMAsync(Options(1, 1024));
            // The switch is made directly on the in-memory machine rather than by the
            // infrastructure, to show that removal also takes a switch it did not create.
            InMemoryHyperV.Machine.CreateSwitch("DockerNAT", "10.0.75.1");

            await _infrastructure.RemoveVMAsync(true);
            Assert.Null(_infrastructure.GetVMID());
            using (var scope = new InfrastructureObjectScopeProvider().CreateRootVirtualizationV2())
            {
                Assert.Empty(scope.QueryInstances<MsvmVirtualEthernetSwitch>("ElementName = 'DockerNAT'"));
            }
        }

        [Fact]
        public async Task AVMWithANetworkPortIsInvalid()
        {
            await _infrastructure.CreateOrConfigureDockerVMAsync(Options(1, 1024));
            using (var scope = new InfrastructureObjectScopeProvider().CreateRootVirtualizationV2())
            {
                // The VM's WMI Name is the id that GetVMID returns; Single throws unless exactly
                // one VM matches.
                var vm = scope.QueryInstances<MsvmComputerSystem>($"Name = '{_infrastructure.GetVMID()}'").Single();
                var settings = scope.Associations().MsvmSettingsDefineState.SettingData(vm).OfType<CIMVirtualSystemSettingData>().Single();
                // An empty Ethernet port allocation is serialized to MI XML, which is UTF-16 and
                // so decoded as Unicode. It is then added to the VM's settings through the
                // management service, giving the VM a network port.
                var port = new Microsoft.Management.Infrastructure.CimInstance("Msvm_EthernetPortAllocationSettingData", "root/virtualization/v2");
                using (var serializer = Microsoft.Management.Infrastructure.Serialization.CimSerializer.Create("MI_XML", 0))
                {
                    var xml = System.Text.Encoding.Unicode.GetString(serializer.Serialize(port, Microsoft.Management.Infrastructure.Serialization.InstanceSerializationOptions.None));
                    scope.EnumerateInstances<MsvmVirtualSystemManagementService>().Single().AddResourceSettings(settings, new[] { xml });
                }
            }

            // Compaction rejects the VM once it has the port.
            await Assert.ThrowsAsync<InvalidVMConfigurationException>(() => _infrastructure.CompactVHDAsync(CompactVHDMode.Quick));
        }

        /// <summary>
        /// A scope whose job events the test sends.
        /// </summary>
        private class EventsScope : IInfrastructureObjectScope
        {
            public readonly System.Reactive.Subjects.Subject<BookmarkedEvent<InstanceModificationEvent>> Events = new System.Reactive.Subjects.Subject<BookmarkedEvent<InstanceModificationEvent>>();
            public Microsoft.Management.Infrastructure.CimSession CimSession => null;
            public Mapper Mapper { get; } = new Mapper();
            public System.Collections.Generic.IEnumerable<T> EnumerateInstances<T>() where T : IInfrastructureObject => throw new NotSupportedException();
            public System.Collections.Generic.IEnumerable<T> QueryInstances<T>(string filter, Microsoft.Management.Infrastructure.Options.CimOperationOptions options = null) where T : IInfrastructureObject => throw new NotSupportedException();
            public IObservable<T> QueryInstancesAsync<T>(string filter, Microsoft.Management.Infrastructure.Options.CimOperationOptions options = null) where T : IInfrastructureObject => throw new NotSupportedException();
            public IObservable<BookmarkedEvent<T>> SubscribeToEvents<T>(uint? pollingInterval, string filter, Microsoft.Management.Infrastructure.Options.CimOperationOptions options) => (IObservable<BookmarkedEvent<T>>)(object)Events;
            public Microsoft.Management.Infrastructure.Options.CimOperationOptions KeysOnlyOption() => throw new NotSupportedException();
            public void Dispose() { }
        }

        [Fact]
        public void AJobAwaitedWhenTheEventsFailOrEndIsEnded()
        {
            // Runs twice: once with the stream failing, and once, for null, with it completing.
            foreach (var error in new[] { new InvalidOperationException("events lost"), null })
            {
                var scope = new EventsScope();
                using (var monitor = new HyperVTaskMonitor(scope))
                {
                    // The job is made through the scope's Mapper from a bare CIM_ConcreteJob
                    // instance and given an InstanceID before it is awaited.
                    var job = (CIMConcreteJob)scope.Mapper.Create(scope, new Microsoft.Management.Infrastructure.CimInstance("CIM_ConcreteJob", "root/virtualization/v2"));
                    job.InstanceID = "job";
                    // The wait is taken before the stream ends, so it is already listening when
                    // the end arrives.
                    var wait = monitor.AwaitableFor(job).WaitForCompletionOrFailureAsync();
                    if (error == null) scope.Events.OnCompleted(); else scope.Events.OnError(error);
                    // If the task has not ended within 1000 ms, Wait returns false instead of
                    // throwing, and Assert.Throws fails. Completion surfaces as
                    // TaskCanceledException, and failure as the very exception passed to OnError.
                    var ended = Assert.Throws<AggregateException>(() => wait.Wait(1000)).InnerException;
                    if (error == null) Assert.IsType<TaskCanceledException>(ended); else Assert.Same(error, ended);
                }
            }
        }
    }
}
