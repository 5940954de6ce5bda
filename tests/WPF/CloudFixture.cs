using System;
using Docker.Stubs.Cloud;
using Xunit;

namespace Docker.Tests.WPF
{
    /// <summary>
    /// The cloud service's stand-in, with the client pointed at it before first use.
    /// </summary>
    public class CloudFixture : IDisposable
    {
        public readonly CloudService Cloud = new CloudService(2);

        public CloudFixture()
        {
            Environment.SetEnvironmentVariable("DOCKER_CLOUD_URL", Cloud.Url);
            Cloud.AddAccount("alice", "s3cret");
        }

        public void Dispose()
        {
            Cloud.Dispose();
        }
    }

    [CollectionDefinition("cloud")]
    public class CloudCollection : ICollectionFixture<CloudFixture>
    {
    }
}
