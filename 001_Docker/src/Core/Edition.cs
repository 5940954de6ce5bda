using System.IO;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Edition))]
    public interface IEdition
    {
        bool IsEnterprise();
    }

    /// <summary>
    /// The enterprise edition is the one that installs version packs: it has their folder.
    /// </summary>
    public class Edition : IEdition
    {
        public bool IsEnterprise()
        {
            return Directory.Exists(Paths.VersionPacksFolder);
        }
    }
}
