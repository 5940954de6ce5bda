/*
 * Declares per-drive file-sharing operations: choosing the protocol (optionally forcing Samba),
 * mounting with a credential and settings, unmounting, deleting shares, and reporting the protocol
 * and Hyper-V NIC needs.
 */
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.Mounting;

namespace Docker.Backend.FileSharing
{
    [ImplementedBy(typeof(FileSharerAdapter))]
    public interface IFileSharer
    {
        void SetupProtocol(bool forceSamba);
        void Unmount(string drive);
        MountResult Mount(string drive, Core.Credential credential, Settings settings);
        void DeleteShare(string drive);
        string GetFilesharingProtocol();

        bool NeedsHyperVNIC();
    }
}
