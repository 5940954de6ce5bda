/*
 * Tests the migrate/disk-path, migrate/app and registryaccess/download endpoints over the pipe.
 */
using System;
using System.IO;
using Docker.Core;
using Xunit;

namespace Docker.Tests.Backend
{
    [Collection("backend")]
    public class MigrationTests
    {
        private readonly BackendService _service;

        public MigrationTests(BackendService service)
        {
            _service = service;
        }

        [Fact]
        public void DiskPathRenamesAnExistingDiskAndFallsBackToTheDefaultFolder()
        {
            var folder = BackendService.NewFolder();
            File.WriteAllText(Path.Combine(folder, "MobyLinuxVM.vhdx"), "disk");

            // The request body is the old disk path as a JSON string. The existing
            // MobyLinuxVM.vhdx is renamed to VhdxName in the same folder, and that folder is
            // returned as a JSON string.
            var (status, body) = _service.Send("POST", "migrate/disk-path", $"\"{Path.Combine(folder, "MobyLinuxVM.vhdx")}\"");
            Assert.Equal(200, status);
            Assert.Equal($"\"{folder}\"", body);
            Assert.Equal("disk", File.ReadAllText(Path.Combine(folder, DiskPathHelper.VhdxName)));

            // When no disk is at the given path, the answer is the default VM data folder.
            Assert.Equal($"\"{Paths.DefaultVmDataFolder}\"", _service.Send("POST", "migrate/disk-path", $"\"{Path.Combine(folder, "gone.vhdx")}\"").Body);
        }

        [Fact]
        public void AppMovesTheOldPkiFolderOnceAndLeavesAnExistingOneAlone()
        {
            // The old folder sits under the system's common application data in Docker/pki; the
            // new one sits under Paths.CommonApplicationData.
            var oldPki = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Docker", "pki");
            var newPki = Path.Combine(Paths.CommonApplicationData, "pki");
            Directory.CreateDirectory(oldPki);
            File.WriteAllText(Path.Combine(oldPki, "ca.pem"), "ca");
            try
            {
                Assert.Equal(204, _service.Send("POST", "migrate/app").Status);
                Assert.Equal("ca", File.ReadAllText(Path.Combine(newPki, "ca.pem")));
                Assert.False(Directory.Exists(oldPki));

                // The old folder is recreated while the new one already exists, so the second
                // migration is expected to leave it alone.
                Directory.CreateDirectory(oldPki);
                Assert.Equal(204, _service.Send("POST", "migrate/app").Status);
                Assert.True(Directory.Exists(oldPki));
            }
            finally
            {
                // Removes the whole Docker folder above the old pki folder, including anything the
                // migration left there.
                Directory.Delete(Path.GetDirectoryName(oldPki), true);
            }
        }

        [Fact]
        public void RegistryAccessDownloadRunsNothingWithoutADriveLetter()
        {
            // httpProxy is an empty string. The reply expected is status 200 with the text 99.
            var (status, body) = _service.Send("POST", "registryaccess/download", "{\"stage\":true,\"httpProxy\":\"\",\"appVersion\":\"1.0\",\"userID\":\"u\",\"token\":\"t\"}");
            Assert.Equal(200, status);
            Assert.Equal("99", body);
        }
    }
}
