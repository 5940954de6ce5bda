using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Docker.Core;
using Docker.Core.Mounting;

namespace Docker.Backend
{
    public class GrpcFuseShare : IFileSharer
    {
        /// <summary>
        /// Starts empty for each instance; as a HashSet, mounting the same drive twice leaves one
        /// entry.
        /// </summary>
        private readonly HashSet<string> _sharedDrives;
        private readonly ILifecycleClient _lifecycleClient;
        private readonly Logger _logger;
        private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;

        public GrpcFuseShare(IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader,
            ILifecycleClient lifecycleClient)
        {
            _logger = new Logger(GetType());
            _sharedDrives = new HashSet<string>();
            _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
            _lifecycleClient = lifecycleClient;
        }
        public string[] GetSharedDrives()
        {
            // Sorting a copy gives callers a stable order and keeps the set itself out of their
            // reach.
            var drives = _sharedDrives.ToArray();
            Array.Sort(drives);
            return drives;
        }

        public void Unmount(string drive)
        {
            _logger.Info("Unmount " + drive);
            this.UnmountInMoby(drive);
        }

        public MountResult Mount(string drive, Credential credential, Settings settings)
        {
            // there is no username/password needed for this mount, this mount instead uses an unauthenticated API
            // that binds to only 0.0.0.0 within the network topology provided by LCOW

            if (!this.AllowedToShare(drive))
            {
                _logger.Error("Mount " + drive + " blocked by admin");
                return MountResult.DisabledByAdmin;
            }
            _logger.Info("Mount " + drive);

            return this.MountInMoby(drive);
        }

        /// <summary>
        /// Sharing is allowed when there is no configuration or the shared-drives setting is not
        /// locked. When the setting is locked, only drives in its list are allowed, and a null list
        /// blocks every drive.
        /// </summary>
        private bool AllowedToShare(string drive)
        {
            var config = _enterpriseConfigurationFileLoader.Get();
            if (config == null)
                return true;

            if (!config.SharedDrives.IsLocked)
                return true;

            return config.SharedDrives.Value?.Contains(drive) ?? false;
        }

        private MountResult MountInMoby(string drive)
        {
            var request = new MountRequest();
            request.Filesystem = "//0.0.0.0/" + drive;
            request.Type = "fuse";
            try
            {
                _lifecycleClient.Mount(request);
                // Added only after the client's Mount returns, so a failed mount never shows up in
                // GetSharedDrives.
                _sharedDrives.Add(drive);
                return MountResult.Success;
            }
            catch (Exception exception)
            {
                _logger.Error($"Unable to mount {drive} drive: unexpected error: {exception}");
                return MountResult.GenericMountError;
            }
        }

        private void UnmountInMoby(string drive)
        {
            // Removed before the request is sent, so the drive leaves the list even if the unmount
            // then fails; that failure is only logged.
            _sharedDrives.Remove(drive);
            var request = new UnmountRequest
            {
                Filesystem = "//0.0.0.0/" + drive,
                Type = "fuse"
            };
            try
            {
                _lifecycleClient.Unmount(request);
            }
            catch (Exception exception)
            {
                _logger.Error($"Unable to unmount {drive} drive: unexpected error: {exception}");
            }
        }

        public void DeleteShare(string drive)
        {
            // do nothing
        }
    }

}
