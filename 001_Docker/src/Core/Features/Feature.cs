using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Docker.Core.Features
{
    /// <summary>
    /// Windows optional features that the engines need.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Feature
    {
        HyperV,
        Containers,
        VirtualMachinePlatform,
        WSL
    }

    public class FeatureCheckResult
    {
        /// <summary>
        /// The asked features that are not installed and enabled.
        /// </summary>
        public List<Feature> Missing { get; set; } = new List<Feature>();
    }
}
