/*
 * Client contract for the lifecycle server: wait until it is up, ping it, request mounts and
 * unmounts, and start Docker.
 */
using System;
using System.Net.Http;
using Docker.Core;
using Docker.Core.Ipc;
using Newtonsoft.Json;

namespace Docker.Backend
{
    [Core.Di.ImplementedBy(typeof(LifecycleClient))]
    public interface ILifecycleClient
    {
        void WaitForServerUp(TimeSpan timeout);
        void Ping();
        void Mount(MountRequest req);
        void Unmount(UnmountRequest req);
        void DockerStart();
    }
}
