/*
 * Carries one on/off flag, Enable, as a request shape with no logic.
 */
namespace Docker.Core.BackendAPI
{
    public class UseCloudCliRequest
    {
        public bool Enable { get; set; }
    }
}
