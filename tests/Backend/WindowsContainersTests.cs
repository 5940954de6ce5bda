/*
 * Drives the backend's windowscontainers and windowsfeatures endpoints through
 * BackendService.Send, then checks what changed on disk and in recorded files. Each test instance
 * points DOCKER_STUB_RECORDS at its own new folder. Files written there, such as dockerd.args or
 * com.docker.proxy.env, are read back with Recorded. The tests that start the daemon or proxy send
 * the matching stop in a finally block, so a failed assertion does not leave it running for the
 * next test in the collection.
 */
using System;
using System.IO;
using System.Linq;
using Docker.Core;
using Xunit;

namespace Docker.Tests.Backend
{
    /// <summary>
    /// Tests in the "backend" collection run one at a time and share the BackendService that xUnit
    /// passes to the constructor. This matters because each constructor changes a process-wide
    /// variable.
    /// </summary>
    [Collection("backend")]
    public class WindowsContainersTests
    {
        private readonly BackendService _service;
        /// <summary>
        /// xUnit builds a new instance for every test, so every test gets a new records folder.
        /// </summary>
        private readonly string _records = BackendService.NewFolder();

        public WindowsContainersTests(BackendService service)
        {
            _service = service;
            Environment.SetEnvironmentVariable("DOCKER_STUB_RECORDS", _records);
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 s, for the file to appear, then waits another
        /// 100 ms so the writer can finish. If the file never appears, ReadAllLines throws and the
        /// test fails.
        /// </summary>
        private string[] Recorded(string name)
        {
            var file = Path.Combine(_records, name);
            for (var i = 0; i < 100 && !File.Exists(file); i++) System.Threading.Thread.Sleep(50);
            System.Threading.Thread.Sleep(100);
            return File.ReadAllLines(file);
        }

        /// <summary>
        /// Builds the start body with settings inlined as JSON, daemonJSON as an escaped string,
        /// and the certs path as written. For example, ("/nowhere", "{\"versionPack\":\"19.03\"}")
        /// gives
        /// {"settings":{"versionPack":"19.03"},"daemonJSON":"{\"debug\":true}","userCertsDirectory":"/nowhere"}.
        /// </summary>
        private string StartRequest(string certs, string settings = "{}") =>
            $"{{\"settings\":{settings},\"daemonJSON\":\"{{\\\"debug\\\":true}}\",\"userCertsDirectory\":\"{certs}\"}}";

        [Fact]
        public void StartCopiesTheCertificatesAndStartsTheDaemonUntilStop()
        {
            var certs = BackendService.NewFolder();
            // A subfolder named like a registry host and port, to check that the per-registry
            // layout is copied as it is.
            Directory.CreateDirectory(Path.Combine(certs, "registry:5000"));
            File.WriteAllText(Path.Combine(certs, "registry:5000", "ca.crt"), "CA");

            Assert.Equal(204, _service.Send("POST", "windowscontainers/start", StartRequest(certs)).Status);
            try
            {
                Assert.Equal("CA", File.ReadAllText(Path.Combine(Paths.WindowsDaemonCertsFolder, "registry:5000", "ca.crt")));
                // The daemonJSON string must arrive as the single line of dockerd.config,
                // unescaped.
                Assert.Equal("{\"debug\":true}", Recorded("dockerd.config").Single());
                // SkipWhile drops the arguments before "--data-root", and ElementAt(1) takes its
                // value. With no version pack, this is the default root.
                Assert.Equal(Paths.DefaultWindowsDaemonDataRoot, Recorded("dockerd.args").SkipWhile(a => a != "--data-root").ElementAt(1));
                Assert.Equal("true", _service.Send("GET", "windowscontainers/is-running").Body);
            }
            finally
            {
                Assert.Equal(204, _service.Send("POST", "windowscontainers/stop").Status);
            }
            Assert.Equal("false", _service.Send("GET", "windowscontainers/is-running").Body);
        }

        [Fact]
        public void TheEnterpriseDaemonUsesTheVersionPacksDataRoot()
        {
            // The test creates VersionPacksFolder before starting and removes it afterwards. The
            // certs directory "/nowhere" is never created, yet the start must still answer 204.
            Directory.CreateDirectory(Paths.VersionPacksFolder);
            try
            {
                Assert.Equal(204, _service.Send("POST", "windowscontainers/start", StartRequest("/nowhere", "{\"versionPack\":\"19.03\"}")).Status);
                Assert.Equal(Paths.VersionPackDataRoot("19.03"), Recorded("dockerd.args").SkipWhile(a => a != "--data-root").ElementAt(1));
            }
            finally
            {
                // The stop status is not asserted here. Directory.Delete is non-recursive and
                // throws if the folder is not empty.
                _service.Send("POST", "windowscontainers/stop");
                Directory.Delete(Paths.VersionPacksFolder);
            }
        }

        [Fact]
        public void DestroyDeletesTheLayersAndFoldersButKeepsCliPlugins()
        {
            var root = Paths.DefaultWindowsDaemonDataRoot;
            foreach (var folder in new[] { "windowsfilter/layer1", "containers/c1", "image", "cli-plugins" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
            }
            File.WriteAllText(Path.Combine(root, "cli-plugins", "docker-scan.exe"), "");

            Assert.Equal(204, _service.Send("POST", "windowscontainers/destroy", "{}").Status);
            // GetDirectories lists only the top level. Matching a one-element array proves the
            // three other folders are gone and cli-plugins is the only one left.
            Assert.Equal(new[] { Path.Combine(root, "cli-plugins") }, Directory.GetDirectories(root));
            Assert.True(File.Exists(Path.Combine(root, "cli-plugins", "docker-scan.exe")));
        }

        [Fact]
        public void ProtectedProxyGetsTheClientsProfileAndTheAdministratorsDirectories()
        {
            // The directories use %USERPROFILE% and %USERNAME%. They are expected to expand to
            // this client's profile and user name and to be joined with '|'.
            File.WriteAllText(Paths.EnterpriseConfigurationFile, "{\"filesharingDirectories\":{\"value\":[\"%USERPROFILE%/src\",\"/data/%USERNAME%\"]}}");
            try
            {
                // kubernetesEnabled true must show up as the -kubernetesEnabled argument.
                Assert.Equal(204, _service.Send("POST", "windowscontainers/start-protected-proxy", "{\"kubernetesEnabled\":true}").Status);
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var env = Recorded("com.docker.proxy.env");
                Assert.Contains($"HOME={home}", env);
                Assert.Contains($"KUBECONFIG={Path.Combine(home, ".kube", "config")}", env);
                Assert.Contains($"DOCKER_DESKTOP_FILESHARING_DIRECTORIES={home}/src|/data/{Environment.UserName}", env);
                var args = Recorded("com.docker.proxy.args");
                Assert.Contains("-kubernetesEnabled", args);
                // The value after -host-ip is compared with a fixed address, and
                // --windows-containers must be the last argument.
                Assert.Equal("192.168.65.2", args.SkipWhile(a => a != "-host-ip").ElementAt(1));
                Assert.Equal("--windows-containers", args.Last());
            }
            finally
            {
                File.Delete(Paths.EnterpriseConfigurationFile);
                Assert.Equal(204, _service.Send("POST", "windowscontainers/stop-protected-proxy").Status);
            }
        }

        [Fact]
        public void FeaturesCheckAnswersTheMissingOnes()
        {
            // DISM_ENABLED_FEATURES names a file that lists Microsoft-Hyper-V as enabled. So of
            // HyperV and Containers, only Containers should be reported missing.
            var enabled = Path.Combine(BackendService.NewFolder(), "features");
            File.WriteAllText(enabled, "Microsoft-Hyper-V\n");
            Environment.SetEnvironmentVariable("DISM_ENABLED_FEATURES", enabled);

            var (status, body) = _service.Send("POST", "windowsfeatures/check", "[\"HyperV\",\"Containers\"]");
            Assert.Equal(200, status);
            Assert.Equal("{\"missing\":[\"Containers\"]}", body);
        }
    }
}
