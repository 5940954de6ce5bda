using System.IO;
using Docker.Backend.HyperV;
using Docker.Core;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.Tests.Backend
{
    [Collection("backend")]
    public class HyperVTests
    {
        private readonly BackendService _service;
        private readonly IHyperVInfrastructure _infrastructure;
        private readonly string _dataFolder = BackendService.NewFolder();

        public HyperVTests(BackendService service)
        {
            _service = service;
            _infrastructure = service.Container.Resolve<IHyperVInfrastructure>();
            _infrastructure.RemoveVMAsync(true).Wait();
        }

        private static ushort? State()
        {
            using (var scope = new SimCim.Core.InfrastructureObjectScopeProvider().CreateRootVirtualizationV2())
            {
                // Single throws unless exactly one VM has that name; EnabledState is nullable.
                return System.Linq.Enumerable.Single(scope.QueryInstances<SimCim.Root.Virtualization.V2.MsvmSummaryInformation>("ElementName = 'DockerDesktopVM'")).EnabledState;
            }
        }

        /// <summary>
        /// Create puts the disk at this path, as the test below checks.
        /// </summary>
        private string Disk => Path.Combine(_dataFolder, DiskPathHelper.VhdxName);

        /// <summary>
        /// diskSizeMiB 1024 is 1024 MiB, or 1UL &lt;&lt; 30 bytes, the size the tests expect.
        /// </summary>
        private string Settings => $"{{\"dataFolder\":\"{_dataFolder}\",\"cpus\":1,\"memoryMiB\":2048,\"diskSizeMiB\":1024}}";

        /// <summary>
        /// create defines the VM and makes its disk, then stops at the disk's ACL, which Mono lacks.
        /// </summary>
        private void Create()
        {
            // create and destroy nest the settings under a "settings" key, while start takes them
            // bare.
            var (status, body) = _service.Send("POST", "hyperv/create", $"{{\"settings\":{Settings}}}");
            Assert.Equal(500, status);
            // Error replies are JSON objects carrying the full exception type name in "type" and
            // its text in "message".
            Assert.Equal("System.PlatformNotSupportedException", JObject.Parse(body)["type"].Value<string>());
        }

        [Fact]
        public void CreateDefinesTheVMAndMakesItsDisk()
        {
            Create();
            Assert.NotNull(_infrastructure.GetVMID());
            Assert.Equal(1UL << 30, _infrastructure.GetVhdSettingData(Disk).MaxInternalSize);
        }

        [Fact]
        public void StartReturnsTheVMsIdAndStopStopsIt()
        {
            Create();
            var (status, body) = _service.Send("POST", "hyperv/start", Settings);
            Assert.Equal(200, status);
            // The body is the VM id as a JSON string, quotes included.
            Assert.Equal($"\"{_infrastructure.GetVMID()}\"", body);
            // Start registers a guest communication service under this key, with the GUID written
            // in D format (hyphens, no braces). OpenSubKey returns null if the key is missing,
            // which makes the next line throw.
            using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\GuestCommunicationServices\{HyperVGuids.DockerVpnkitBridge:D}"))
            {
                Assert.Equal("Docker VPNKit bridge", key.GetValue("ElementName"));
            }

            // EnabledState is compared as the numeric value of VMStatus.Running.
            Assert.Equal((ushort)VMStatus.Running, State());

            Assert.Equal(204, _service.Send("POST", "hyperv/stop").Status);
            Assert.Equal((ushort)VMStatus.Stopped, State());
        }

        [Fact]
        public void CheckVirtualizationAnswersNoContent()
        {
            Assert.Equal(204, _service.Send("GET", "hyperv/check-virtualization").Status);
        }

        [Fact]
        public void VhdxSizeAnswersTheDisksSizeOrMinusOne()
        {
            Create();
            // The size is sent as text in bytes: 1L << 30 gives "1073741824". A path with no disk
            // answers "-1".
            Assert.Equal((1L << 30).ToString(), _service.Send("GET", $"hyperv/vhdx-size?path={Disk}").Body);
            Assert.Equal("-1", _service.Send("GET", $"hyperv/vhdx-size?path={Path.Combine(_dataFolder, "none.vhdx")}").Body);
        }

        [Fact]
        public void DestroyRemovesTheVMAndTheDiskUnlessItIsKept()
        {
            Create();
            // With keepDisk true only the VM goes; with false the disk file is deleted too.
            Assert.Equal(204, _service.Send("POST", "hyperv/destroy", $"{{\"keepDisk\":true,\"settings\":{Settings}}}").Status);
            Assert.Null(_infrastructure.GetVMID());
            Assert.True(File.Exists(Disk));

            Create();
            Assert.Equal(204, _service.Send("POST", "hyperv/destroy", $"{{\"keepDisk\":false,\"settings\":{Settings}}}").Status);
            Assert.Null(_infrastructure.GetVMID());
            Assert.False(File.Exists(Disk));
        }

        [Fact]
        public void MoveDataFolderMovesTheDisksUnlessTheAdministratorLockedIt()
        {
            // /dev/shm is another volume than the temp folder, where there is one
            var newDir = Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : BackendService.NewFolder(), System.Guid.NewGuid().ToString());
            // The move is expected to take the top-level disk and the data folder, and to leave
            // log.txt and the other folder where they are.
            File.WriteAllText(Disk, "disk");
            File.WriteAllText(Path.Combine(_dataFolder, "log.txt"), "");
            Directory.CreateDirectory(Path.Combine(_dataFolder, "data", "sub"));
            File.WriteAllText(Path.Combine(_dataFolder, "data", DiskPathHelper.VhdxName), "data");
            Directory.CreateDirectory(Path.Combine(_dataFolder, "other"));
            var request = $"{{\"oldDir\":\"{_dataFolder}\",\"newDir\":\"{newDir}\"}}";

            Assert.Equal(204, _service.Send("POST", "hyperv/move-data-folder", request).Status);
            Assert.Equal("disk", File.ReadAllText(Path.Combine(newDir, DiskPathHelper.VhdxName)));
            Assert.True(Directory.Exists(Path.Combine(newDir, "data", "sub")));
            Assert.True(File.Exists(Path.Combine(_dataFolder, "log.txt")));
            Assert.True(Directory.Exists(Path.Combine(_dataFolder, "other")));

            // Locking dataFolder in the enterprise configuration makes the next move fail with a
            // 500 and leaves the disk in place.
            File.WriteAllText(Paths.EnterpriseConfigurationFile, "{\"linuxVM\":{\"dataFolder\":{\"locked\":true,\"value\":\"/vm\"}}}");
            try
            {
                var (status, body) = _service.Send("POST", "hyperv/move-data-folder", $"{{\"oldDir\":\"{newDir}\",\"newDir\":\"{_dataFolder}\"}}");
                Assert.Equal(500, status);
                Assert.Equal("Administrator has locked the DataFolder location", JObject.Parse(body)["message"].Value<string>());
                Assert.True(File.Exists(Path.Combine(newDir, DiskPathHelper.VhdxName)));
            }
            finally
            {
                // Deleted so the lock does not affect other tests in the shared collection.
                File.Delete(Paths.EnterpriseConfigurationFile);
                Directory.Delete(newDir, true);
            }
        }
    }
}
