// Stand-in for the Host Compute Service's managed wrapper (Microsoft.Windows.ComputeVirtualization:
// HcsFactory, the HCS calls, ContainerStorage). Its compute systems are the ones that this process
// keeps (none until something adds them); a layer is its folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Windows.ComputeVirtualization
{
    public interface IHcs
    {
        /// <summary>
        /// The query is ignored and every kept system is returned, whereas HCS filters the systems
        /// by the query.
        /// </summary>
        void EnumerateComputeSystems(string query, out string computeSystems);
        void OpenComputeSystem(string id, out IntPtr computeSystem);
        void TerminateComputeSystem(IntPtr computeSystem, string options);
        void CloseComputeSystem(IntPtr computeSystem);
    }

    public static class HcsFactory
    {
        private class Hcs : IHcs
        {
            public void EnumerateComputeSystems(string query, out string computeSystems)
            {
                lock (ComputeSystems)
                {
                    computeSystems = JsonConvert.SerializeObject(ComputeSystems);
                }
            }

            public void OpenComputeSystem(string id, out IntPtr computeSystem)
            {
                lock (ComputeSystems)
                {
                    // A handle is the list index plus one. An unknown id gives a zero handle here,
                    // where HCS fails the call.
                    computeSystem = new IntPtr(ComputeSystems.FindIndex(s => s.Id == id) + 1);
                }
            }

            public void TerminateComputeSystem(IntPtr computeSystem, string options)
            {
                lock (ComputeSystems)
                {
                    ComputeSystems.RemoveAt(computeSystem.ToInt32() - 1);
                }
            }

            public void CloseComputeSystem(IntPtr computeSystem)
            {
            }
        }

        public class ComputeSystem
        {
            public string Id { get; set; }
            public bool IsRuntimeTemplate { get; set; }
            public string RuntimeImagePath { get; set; }
        }

        /// <summary>
        /// The compute systems that the HCS knows.
        /// </summary>
        public static readonly List<ComputeSystem> ComputeSystems = new List<ComputeSystem>();

        public static IHcs GetHcs()
        {
            return new Hcs();
        }
    }

    public static class ContainerStorage
    {
        public static void DestroyLayer(string path)
        {
            Directory.Delete(path, true);
        }
    }
}
