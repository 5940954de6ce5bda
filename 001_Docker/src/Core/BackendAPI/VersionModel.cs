/*
 * Copies an IVersion's version string and build number into a plain model.
 */
namespace Docker.Core.BackendAPI
{
    public class VersionModel
    {
        public string Version { get; set; }
        public int BuildNumber { get; set; }

        /// <summary>
        /// A null version throws NullReferenceException, since it is dereferenced directly.
        /// </summary>
        public static VersionModel FromVersion(IVersion version)
        {
            return new VersionModel { Version = version.Version, BuildNumber = version.BuildNumber };
        }
    }
}
