using System.IO;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(DynamicPaths))]
    public interface IDynamicPaths
    {
        string GetPkiFolder(Settings settings);
        string GetDockerExe();
    }

    /// <summary>
    /// Paths that depend on the settings' version pack and on the executables in use.
    /// </summary>
    public class DynamicPaths : IDynamicPaths
    {
        public string GetPkiFolder(Settings settings)
        {
            return string.IsNullOrEmpty(settings.VersionPack)
                ? Path.Combine(Paths.CommonApplicationData, "pki")
                : Path.Combine(Paths.VersionPackDataRoot(settings.VersionPack), "pki");
        }

        /// <summary>
        /// The enabled version pack's docker.exe, else the one of the installed program.
        /// </summary>
        public string GetDockerExe()
        {
            var inUse = Path.Combine(Paths.ExecutablesFolder, "docker.exe");
            return File.Exists(inUse) ? inUse : Path.Combine(Paths.BinSymlinkFolder, "docker.exe");
        }
    }
}
