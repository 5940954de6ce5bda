/*
 * Lists, mounts, unmounts and deletes shared drives; the attribute names FileSharerAdapter as its
 * implementation.
 */
using Docker.Core;
using Docker.Core.Mounting;

namespace Docker.Backend
{
    [Core.Di.ImplementedBy(typeof(FileSharerAdapter))]
    public interface IFileSharer
    {
        string[] GetSharedDrives();
        void Unmount(string drive);
        MountResult Mount(string drive, Credential credential, Settings settings);
        void DeleteShare(string drive);
    }
}
