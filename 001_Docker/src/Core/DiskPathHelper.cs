using System.IO;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(DiskPathHelper))]
    public interface IDiskPathHelper
    {
        /// <exception cref="DockerException" />
        string GetValidatedDiskPath(string path);
    }

    public class DiskPathHelper : IDiskPathHelper
    {
        /// <summary>
        /// The VM's disk file in its data folder.
        /// </summary>
        public const string VhdxName = "DockerDesktop.vhdx";

        /// <summary>
        /// The full path of an existing .vhdx file.
        /// </summary>
        public string GetValidatedDiskPath(string path)
        {
            var fullPath = Path.GetFullPath(path);
            if (!string.Equals(Path.GetExtension(fullPath), ".vhdx", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new DockerException($"{path} is not a .vhdx disk");
            }
            if (!File.Exists(fullPath))
            {
                throw new DockerException($"The disk {path} does not exist");
            }
            return fullPath;
        }
    }
}
