/*
 * Holds the data types of the Docker VM. DockerVMInfo describes a VM's settings and status;
 * VMCreationOptions carries what HyperV.CreateOrConfigureAsync hands to the infrastructure.
 * VMInvalidStateMustRecreateException is the base of the two other exceptions, so one catch of the
 * base covers all three. Refresh re-reads a CIM-backed object from its session and returns a new
 * wrapper.
 */
using System;
using Microsoft.Management.Infrastructure;
using SimCim.Core;
using Task = System.Threading.Tasks.Task;

namespace Docker.Backend.HyperV
{
    public class DockerVMInfo
    {
        public string ID { get; set; }
        public int CPUs { get; set; }
        public int MemoryMB { get; set; }
        public string VHDPath { get; set; }
        public string DockerDesktopISO { get; set; }
        public VMStatus Status { get; set; }
    }

    /// <summary>
    /// A struct, so each assignment copies the options.
    /// </summary>
    public struct VMCreationOptions
    {
        public int CPUs { get; set; }
        /// <summary>
        /// Carries the caller's MiB count as given.
        /// </summary>
        public int MemoryMB { get; set; }
        public string VHDPath { get; set; }
        /// <summary>
        /// In bytes, as computed by HyperV from MiB.
        /// </summary>
        public ulong VHDSize { get; set; }
        public string DockerDesktopISO { get; set; }
    }

    [Serializable]
    public class VMInvalidStateMustRecreateException : Exception
    {
        public VMInvalidStateMustRecreateException() {}
        public VMInvalidStateMustRecreateException(string message) : base(message) {}
        public VMInvalidStateMustRecreateException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        /// Serialization constructor, needed for the [Serializable] exception to be deserialized.
        /// </summary>
        protected VMInvalidStateMustRecreateException(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
    }

    [Serializable]
    public class MultipleVMFoundException : VMInvalidStateMustRecreateException
    {
        /// <summary>
        /// The parameterless constructor supplies a fixed message naming DockerDesktopVM.
        /// </summary>
        public MultipleVMFoundException() : this("Multiple VMs named DockerDesktopVM have been found") { }
        public MultipleVMFoundException(string message) : base(message) { }
        public MultipleVMFoundException(string message, Exception inner) : base(message, inner) { }

        protected MultipleVMFoundException(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InvalidVMConfigurationException : VMInvalidStateMustRecreateException
    {
        public InvalidVMConfigurationException() { }
        public InvalidVMConfigurationException(string message) : base(message) { }
        public InvalidVMConfigurationException(string message, Exception inner) : base(message, inner) { }

        protected InvalidVMConfigurationException(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    internal static class InfrastructureObjectExtensions
    {
        /// <summary>
        /// Fetches the current instance through the object's own CIM session, always from
        /// root/virtualization/v2, and connects a new T to the same scope; the object passed in is
        /// not changed.
        /// </summary>
        public static T Refresh<T>(this T obj) where T : IInfrastructureObject, new()
        {
            var newInstance = obj.InfrastuctureObjectScope.CimSession.GetInstance("root/virtualization/v2",
                obj.InnerCimInstance);
            var result = new T();
            result.Connect(obj.InfrastuctureObjectScope, newInstance);
            return result;
        }
    }
}
