/*
 * Updates, mounts and unmounts shared drives, each given by a drive string.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.WPF
{
    [ImplementedBy(typeof(ShareHelper))]
    public interface IShareHelper
    {
        void UpdateMounts();
        void ResetCredential();
        MountResult Mount(string drive);
        void Unmount(string drive);
    }
}
