/*
 * Exercises the WPF client's credential handling and cloud federation API against the CloudService
 * from the "cloud" fixture, which holds the account alice/s3cret. A token comes from
 * CredentialManager.ValidateBasicCredentialsAsync and is passed to CloudFederationApi, which lists
 * organizations, repositories and swarms page by page. The last test checks that
 * DockerCloudProxies starts one cloud-proxy process per swarm. It reads the launches from a
 * records file under DOCKER_STUB_RECORDS and kills the processes listed there.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Stubs.Cloud;
using Docker.Win32Helpers;
using Docker.WPF;
using Docker.WPF.CloudFederation;
using Xunit;

namespace Docker.Tests.WPF
{
    /// <summary>
    /// The collection fixture is built once, so organizations and repositories added by one test
    /// remain for the later tests in "cloud".
    /// </summary>
    [Collection("cloud")]
    public class CloudFederationTests
    {
        private readonly CloudService _cloud;

        public CloudFederationTests(CloudFixture fixture)
        {
            _cloud = fixture.Cloud;
        }

        [Fact]
        public async Task ValidatingAGoodPairStoresTheTokenAndABadPairGivesNull()
        {
            var manager = new CredentialManager(new SettingsLoader());

            // The returned credential's Password is the token, which is the same value
            // LoadOauthCredentials gives back.
            var validated = await manager.ValidateBasicCredentialsAsync(new Credential("alice", "s3cret"));
            Assert.Equal("alice", validated.User);
            Assert.Equal(validated.Password, manager.LoadOauthCredentials().Password);

            // A wrong password yields null instead of an exception.
            Assert.Null(await manager.ValidateBasicCredentialsAsync(new Credential("alice", "wrong")));
        }

        [Fact]
        public void HubCredentialsHonourTheExplicitLogout()
        {
            var settingsLoader = new SettingsLoader();
            var manager = new CredentialManager(settingsLoader);
            // Stores the Hub login under the index URL so that LoadBasicCredentials can find it.
            new CredentialStore("https://index.docker.io/v1/").Store(new StoredCredentials { Login = "alice", EncryptedPassword = Encoding.UTF8.GetBytes("hub") });

            settingsLoader.SaveChanges(s => s.SwarmFederationExplicitlyLoggedOut = true, null);
            Assert.Null(manager.LoadBasicCredentials());
            // Passing false ignores the logout flag, so the stored pair is still returned.
            Assert.Equal("hub", manager.LoadBasicCredentials(false).Password);

            // What LoginDialog.OnLogin does after a good login.
            settingsLoader.SaveChanges(s => s.SwarmFederationExplicitlyLoggedOut = false, null);
            Assert.Equal("alice", manager.LoadBasicCredentials().User);
        }

        /// <summary>
        /// Validates alice/s3cret and wraps the returned token credential in an API that the caller
        /// must dispose.
        /// </summary>
        private async Task<CloudFederationApi> LoggedOnApiAsync()
        {
            var token = await new CredentialManager(new SettingsLoader()).ValidateBasicCredentialsAsync(new Credential("alice", "s3cret"));
            return new CloudFederationApi(token);
        }

        [Fact]
        public async Task ListsFollowEveryPageAndTheResumeCutsThem()
        {
            foreach (var org in new[] { "org1", "org2", "org3" }) _cloud.AddOrganization("alice", org);
            for (var i = 0; i < 5; i++) _cloud.AddRepository("alice", "repo" + i);
            for (var i = 0; i < 3; i++) _cloud.AddSwarm("org1", "swarm" + i, "uuid" + i, $"swarm{i}.example");

            using (var api = await LoggedOnApiAsync())
            {
                // The GetAll calls must return every item across pages, in the order it was added.
                Assert.Equal(new[] { "org1", "org2", "org3" }, (await api.GetAllOrgsAsync()).Select(o => o.OrgName));
                Assert.Equal(5, (await api.GetAllReposAsync()).Count);
                Assert.Equal(new[] { "uuid0", "uuid1", "uuid2" }, (await api.GetAllSwarmsAsync("org1")).Select(s => s.Uuid));

                var firstPage = await api.GetTop25ReposAsync();
                // Going to the next page and then back must give the first page's names again.
                Assert.Equal(firstPage.Results.Select(r => r.Name), (await api.GetPreviousPageAsync(await api.GetNextPageAsync(firstPage))).Results.Select(r => r.Name));

                // A limit of 1 cuts each list to one item. alice has 5 repos, so repo0 is kept and
                // the flag is true. She has no swarms of her own, so that list is empty and its
                // flag is false. org1 has 3 swarms, cut to uuid0 with the flag true.
                var resume = await api.GetSwarmsAndReposResumeAsync(1);
                Assert.Equal(new[] { "repo0" }, resume.UserRepos.Select(r => r.Name));
                Assert.True(resume.ShouldShowMoreUserRepos);
                Assert.Empty(resume.UserSwarms);
                Assert.False(resume.ShouldShowMoreUserSwarms);
                var org1 = resume.OrganizationSwarms.Single(o => o.Organization.OrgName == "org1");
                Assert.Equal(new[] { "uuid0" }, org1.Swarms.Select(s => s.Uuid));
                Assert.True(org1.ShouldShowMoreSwarms);
            }
        }

        [Fact]
        public async Task AWrongTokenIsUnauthorized()
        {
            // A password that is not a token issued by the cloud makes the calls throw
            // UnauthorizedAccessException.
            using (var api = new CloudFederationApi(new Credential("alice", "not-a-token")))
            {
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.GetAllOrgsAsync());
            }
        }

        [Fact]
        public void TheCloudProxyStartsOncePerSwarmAndAgainAfterItExited()
        {
            var records = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "docker-tests", Guid.NewGuid().ToString())).FullName;
            Environment.SetEnvironmentVariable("DOCKER_STUB_RECORDS", records);
            var starts = Path.Combine(records, "com.docker.cloud-proxy.starts");
            // Same polling as the backend tests, with a 200 ms settle so that several start lines
            // can be written.
            string[] Starts()
            {
                for (var i = 0; i < 100 && !File.Exists(starts); i++) System.Threading.Thread.Sleep(50);
                System.Threading.Thread.Sleep(200);
                return File.ReadAllLines(starts);
            }
            var proxies = new DockerCloudProxies();
            var swarm = new Swarm { Uuid = "u1", PublicEndpoint = "swarm.example" };
            var cred = new Credential("alice", "token");

            // The pipe name comes from the swarm's Uuid: u1 gives docker_cloud_u1.
            Assert.Equal("npipe:////./pipe/docker_cloud_u1", proxies.EnsureProxyIsReady(cred, swarm));
            // A second call while the proxy is alive must not launch another one, which Single
            // below checks.
            proxies.EnsureProxyIsReady(cred, swarm);
            var first = Starts().Single();
            Assert.Contains("-dockerCloudEndpoint https://swarm.example:2376 -dockerCloudToken token -exposePipe //./pipe/docker_cloud_u1", first);

            // The first space-separated field of a start line is the process id. Killing it makes
            // the next EnsureProxyIsReady start a second process.
            using (var proxy = System.Diagnostics.Process.GetProcessById(int.Parse(first.Split(' ')[0])))
            {
                proxy.Kill();
                proxy.WaitForExit();
            }
            proxies.EnsureProxyIsReady(cred, swarm);
            var again = Starts();
            Assert.Equal(2, again.Length);
            // Kills the second proxy so it does not outlive the test.
            System.Diagnostics.Process.GetProcessById(int.Parse(again[1].Split(' ')[0])).Kill();
        }
    }
}
