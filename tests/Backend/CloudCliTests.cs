/*
 * Checks the cloudcli/toggle endpoint by reading the symbolic links it leaves in the bin folder
 * under Paths.ResourcesPath. Enabling links docker.exe and docker to the copies in the resources
 * folder, and disabling links docker.exe to com.docker.cli.exe in bin. When the version packs
 * folder exists, enabling leaves the link as it was.
 */
using System.IO;
using Docker.Core;
using Mono.Unix;
using Xunit;

namespace Docker.Tests.Backend
{
    [Collection("backend")]
    public class CloudCliTests
    {
        private readonly BackendService _service;
        /// <summary>
        /// The constructor creates this folder because the links are checked inside it.
        /// </summary>
        private readonly string _bin = Path.Combine(Paths.ResourcesPath, "bin");

        public CloudCliTests(BackendService service)
        {
            _service = service;
            Directory.CreateDirectory(_bin);
        }

        private string LinkTarget(string name)
        {
            // ContentsPath is the target as stored in the link, which the tests compare with
            // absolute paths.
            return new UnixSymbolicLinkInfo(Path.Combine(_bin, name)).ContentsPath;
        }

        [Fact]
        public void ToggleLinksTheCliOfTheAskedKind()
        {
            Assert.Equal(204, _service.Send("POST", "cloudcli/toggle", "{\"enable\":true}").Status);
            Assert.Equal(Path.Combine(Paths.ResourcesPath, "docker.exe"), LinkTarget("docker.exe"));
            Assert.Equal(Path.Combine(Paths.ResourcesPath, "docker"), LinkTarget("docker"));

            Assert.Equal(204, _service.Send("POST", "cloudcli/toggle", "{\"enable\":false}").Status);
            Assert.Equal(Path.Combine(_bin, "com.docker.cli.exe"), LinkTarget("docker.exe"));
        }

        [Fact]
        public void ToggleChangesNothingInTheEnterpriseEdition()
        {
            // Starts from the disabled link so the assertion below can tell an unchanged link from
            // an enabled one.
            Assert.Equal(204, _service.Send("POST", "cloudcli/toggle", "{\"enable\":false}").Status);
            Directory.CreateDirectory(Paths.VersionPacksFolder);
            try
            {
                Assert.Equal(204, _service.Send("POST", "cloudcli/toggle", "{\"enable\":true}").Status);
                Assert.Equal(Path.Combine(_bin, "com.docker.cli.exe"), LinkTarget("docker.exe"));
            }
            finally
            {
                // Removed again so that later tests in the shared collection see no version packs
                // folder.
                Directory.Delete(Paths.VersionPacksFolder);
            }
        }
    }
}
