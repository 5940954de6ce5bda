/*
 * Passes Kubernetes start, stop and reset requests straight to the injected IDriverClient, adding
 * no logic of its own and returning nothing to the caller.
 */
using System.Net.Http;

namespace Docker.Backend.Kubernetes
{
    public class KubernetesManager : IKubernetesManager
    {
        private readonly IDriverClient _driverClient;

        public KubernetesManager(IDriverClient driverClient)
        {
            _driverClient = driverClient;
        }

        public void StartKubernetes() {
            _driverClient.StartKubernetes();
        }

        public void StopKubernetes() {
            _driverClient.StopKubernetes();
        }

        public void ResetKubernetes() {
            _driverClient.ResetKubernetes();
        }

    }
}
