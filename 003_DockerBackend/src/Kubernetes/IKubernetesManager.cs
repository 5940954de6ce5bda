/*
 * Declares two interfaces with the same start, stop and reset Kubernetes operations, one bound to
 * DriverClient and one to KubernetesManager through ImplementedBy attributes.
 */
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.Ipc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Docker.Core.Pipe;

namespace Docker.Backend.Kubernetes
{
    [ImplementedBy(typeof(DriverClient))]
    public interface IDriverClient
    {
        void StartKubernetes();
        void StopKubernetes();
        void ResetKubernetes();
    }

    [ImplementedBy(typeof(KubernetesManager))]
    public interface IKubernetesManager
    {
        void StartKubernetes();
        void StopKubernetes();
        void ResetKubernetes();
    }

}
