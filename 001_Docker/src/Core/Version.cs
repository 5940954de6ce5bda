using System.Reflection;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Version))]
    public interface IVersion
    {
        string Version { get; }
        int BuildNumber { get; }
    }

    /// <summary>
    /// The build's version (major.minor.patch) and build number (the fourth part), read from the
    /// assembly.
    /// </summary>
    public class Version : IVersion
    {
        private readonly System.Version _assemblyVersion = typeof(Version).Assembly.GetName().Version;

        string IVersion.Version => $"{_assemblyVersion.Major}.{_assemblyVersion.Minor}.{_assemblyVersion.Build}";

        public int BuildNumber => _assemblyVersion.Revision;
    }
}
