/*
 * Tests version packs. NewArchive zips a manifest and two dummy executables into a .ddvp file,
 * which the manager installs into its own folder under VersionPacksFolder. Enabling a pack is
 * checked by comparing inode numbers: the file in the executables folder and the file in the pack
 * folder must be one and the same. A version locked in the enterprise configuration wins over the
 * version requested.
 */
using System.IO;
using Docker.Backend.VersionPacks;
using Docker.Core;
using ICSharpCode.SharpZipLib.Zip;
using Mono.Unix;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.Tests.Backend
{
    [Collection("backend")]
    public class VersionPackTests
    {
        private readonly BackendService _service;
        private readonly IVersionPacksManager _manager;

        public VersionPackTests(BackendService service)
        {
            _service = service;
            _manager = service.Container.Resolve<IVersionPacksManager>();
        }

        private static string NewArchive(string version)
        {
            var folder = BackendService.NewFolder();
            File.WriteAllText(Path.Combine(folder, "manifest.json"), $"{{\"version\":\"{version}\"}}");
            File.WriteAllText(Path.Combine(folder, "dockerd.exe"), "dockerd " + version);
            File.WriteAllText(Path.Combine(folder, "docker.exe"), "docker " + version);
            var archive = Path.Combine(BackendService.NewFolder(), $"pack-{version}.ddvp");
            // recurse is false and the filter is null, so all top-level files of the folder go
            // into the archive.
            new FastZip().CreateZip(archive, folder, false, null);
            return archive;
        }

        /// <summary>
        /// Equal inodes mean the name in the executables folder refers to the same file as the one
        /// in the pack.
        /// </summary>
        private static long InUse(string name) => new UnixFileInfo(Path.Combine(Paths.ExecutablesFolder, name)).Inode;

        private static long InPack(string version, string name) => new UnixFileInfo(Path.Combine(Paths.VersionPacksFolder, version, name)).Inode;

        [Fact]
        public void EnableLinksThePacksExecutablesAndTheLockedPackWins()
        {
            _manager.InstallVersionPack(NewArchive("19.03"));
            _manager.InstallVersionPack(NewArchive("20.10"));
            // Created before enabling because the executables are linked into it.
            Directory.CreateDirectory(Paths.ExecutablesFolder);
            try
            {
                Assert.Equal(204, _service.Send("POST", "versionpack/enable", "{\"version\":\"19.03\",\"settings\":{}}").Status);
                Assert.Equal(InPack("19.03", "dockerd.exe"), InUse("dockerd.exe"));
                Assert.Equal(InPack("19.03", "docker.exe"), InUse("docker.exe"));

                Assert.Equal(204, _service.Send("POST", "versionpack/enable", "{\"version\":\"20.10\",\"settings\":{}}").Status);
                Assert.Equal(InPack("20.10", "dockerd.exe"), InUse("dockerd.exe"));

                // Enabling a version that was never installed fails with a 500 and a message
                // naming it.
                var (status, body) = _service.Send("POST", "versionpack/enable", "{\"version\":\"18.09\",\"settings\":{}}");
                Assert.Equal(500, status);
                Assert.Equal("Version pack 18.09 is not installed", JObject.Parse(body)["message"].Value<string>());

                File.WriteAllText(Paths.EnterpriseConfigurationFile, "{\"versionPack\":{\"locked\":true,\"value\":\"19.03\"}}");
                // The request for 20.10 still answers 204, yet the locked 19.03 stays linked.
                Assert.Equal(204, _service.Send("POST", "versionpack/enable", "{\"version\":\"20.10\",\"settings\":{}}").Status);
                Assert.Equal(InPack("19.03", "dockerd.exe"), InUse("dockerd.exe"));
            }
            finally
            {
                File.Delete(Paths.EnterpriseConfigurationFile);
                // Uninstalls every pack before deleting the folder, so the next test starts with
                // none.
                _manager.UninstallAll();
                Directory.Delete(Paths.VersionPacksFolder, true);
            }
        }

        [Fact]
        public void InstallUninstallAndCheck()
        {
            var archive = NewArchive("17.06");
            try
            {
                // GetVersionPackInfos reads the version from an archive path here and from an
                // installed version's name below.
                Assert.Equal("17.06", _manager.GetVersionPackInfos(archive).Version);
                // Checking a pack that is not yet installed throws DockerException.
                Assert.Throws<DockerException>(() => _manager.CheckVersionPack("17.06"));

                Assert.Equal("17.06", _manager.InstallVersionPack(archive).Version);
                _manager.CheckVersionPack("17.06");
                Assert.Equal(new[] { "17.06" }, _manager.GetInstalledVersionPacks());
                Assert.Equal("17.06", _manager.GetVersionPackInfos("17.06").Version);

                Directory.CreateDirectory(Paths.ExecutablesFolder);
                _manager.EnableVersionPack("17.06", new Settings());
                // Uninstalling by folder path returns the version's name, and after it the pack's
                // dockerd.exe is gone from the executables folder. Uninstalling the same version
                // again throws DockerException.
                Assert.Equal("17.06", _manager.UninstallVersionPack(Path.Combine(Paths.VersionPacksFolder, "17.06"), true));
                Assert.Empty(_manager.GetInstalledVersionPacks());
                Assert.False(File.Exists(Path.Combine(Paths.ExecutablesFolder, "dockerd.exe")));
                Assert.Throws<DockerException>(() => _manager.UninstallVersionPack("17.06", false));
            }
            finally
            {
                Directory.Delete(Paths.VersionPacksFolder, true);
            }
        }
    }
}
