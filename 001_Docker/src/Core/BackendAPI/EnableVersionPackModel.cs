/*
 * Pairs a version string with a Settings object in one model.
 */
namespace Docker.Core.BackendAPI
{
    public class EnableVersionPackModel
    {
        public string Version { get; set; }
        public Settings Settings { get; set; }
    }
}
