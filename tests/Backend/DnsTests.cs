/*
 * Tests how the hosts file is refreshed. NewHostsFile points the windir variable at a fresh
 * folder, so the hosts file used is the one under its System32/drivers/etc. The endpoint,
 * DnsUpdater.UpdateHosts and PatchSystemHosts are each compared with the section that
 * CommunityBindings builds for an IP address.
 */
using System;
using System.IO;
using System.Linq;
using Docker.Backend.DNS;
using Docker.Core;
using Docker.Core.IpAddress;
using Xunit;

namespace Docker.Tests.Backend
{
    [Collection("backend")]
    public class DnsTests
    {
        private readonly BackendService _service;

        public DnsTests(BackendService service)
        {
            _service = service;
        }

        /// <summary>
        /// windir is set for the whole process, and each call uses a new folder so no test sees
        /// another's file. With no lines, the file is not created, yet its path is still returned.
        /// </summary>
        private static string NewHostsFile(params string[] lines)
        {
            var windir = BackendService.NewFolder();
            Environment.SetEnvironmentVariable("windir", windir);
            var etc = Directory.CreateDirectory(Path.Combine(windir, "System32", "drivers", "etc")).FullName;
            if (lines.Length > 0)
            {
                File.WriteAllLines(Path.Combine(etc, "hosts"), lines);
            }
            return Path.Combine(etc, "hosts");
        }

        [Fact]
        public void RefreshHostsAppendsTheSectionOnceAndDropsStrayLines()
        {
            // The second line sits outside any Docker section, so the refresh is expected to drop
            // it.
            var hosts = NewHostsFile("127.0.0.1 localhost", "10.0.0.9 host.docker.internal");
            var ip = new LocalIpAddressFinder().FindLocalIpAddress();

            Assert.Equal(204, _service.Send("POST", "dns/refresh-hosts").Status);
            // Kept so the second refresh can be shown to leave the file byte for byte the same.
            var patched = File.ReadAllText(hosts);
            Assert.Equal(new[] { "127.0.0.1 localhost" }.Concat(DnsUpdater.CommunityBindings(ip)), File.ReadAllLines(hosts));
            // The local address is also written, with nothing else, to HostInternalIpAddressFile.
            Assert.Equal(ip, File.ReadAllText(Paths.HostInternalIpAddressFile));

            Assert.Equal(204, _service.Send("POST", "dns/refresh-hosts").Status);
            Assert.Equal(patched, File.ReadAllText(hosts));
        }

        [Fact]
        public void AMissingHostsFileIsCreatedWithTheSectionOnly()
        {
            var hosts = NewHostsFile();
            var finder = new LocalIpAddressFinder();

            // Returns true here, where the file had to be created.
            Assert.True(new DnsUpdater(finder).UpdateHosts());
            Assert.Equal(DnsUpdater.CommunityBindings(finder.FindLocalIpAddress()), File.ReadAllLines(hosts));
        }

        [Fact]
        public void PatchRules()
        {
            var updater = new DnsUpdater(new LocalIpAddressFinder());
            var section = DnsUpdater.CommunityBindings("10.0.0.2");
            // The expected shape: other lines first, then the section at the end.
            var patched = new[] { "127.0.0.1 localhost" }.Concat(section).ToArray();

            // An unchanged section needs no change.
            Assert.Null(updater.PatchSystemHosts(patched, section));
            // A stray line outside the section is dropped, the section stays.
            Assert.Equal(patched, updater.PatchSystemHosts(new[] { "10.0.0.9 gateway.docker.internal" }.Concat(patched).ToArray(), section));
            // The old marker and the previous section's lines go; the new section goes at the end.
            var old = new[] { "# Added by Docker for Windows", "10.0.0.1 host.docker.internal", "127.0.0.1 localhost" }
                .Concat(DnsUpdater.CommunityBindings("10.0.0.1")).ToArray();
            Assert.Equal(patched, updater.PatchSystemHosts(old, section));
        }
    }
}
