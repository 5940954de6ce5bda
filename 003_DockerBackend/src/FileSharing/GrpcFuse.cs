/*
 * Shares host drives by asking the lifecycle client to mount or unmount a "fuse" filesystem named
 * after each drive. Before mounting, it checks an enterprise settings file that can lock which
 * drives may be shared. Mount failures and admin blocks come back as MountResult values instead of
 * exceptions, while unmount errors are only logged. Drive names are kept in a set, added after a
 * successful mount and removed on unmount. DeleteShare and SetupProtocol do nothing here.
 */
using System;
using System.Collections.Generic;
using Docker.Backend.Utils;
using Docker.Core;
using Docker.Core.Mounting;

namespace Docker.Backend.FileSharing
{
  public class GrpcFuse : IGrpcFuse
  {
    /// <summary>
    /// Drive names currently mounted through this sharer; filled by MountInMoby and emptied by
    /// UnmountInMoby.
    /// </summary>
    private readonly HashSet<string> _sharedDrives;
    private readonly ILifecycleClient _lifecycleClient;
    private readonly Logger _logger;
    private readonly IEnterpriseConfigurationFileLoader _enterpriseConfigurationFileLoader;

    public GrpcFuse(IEnterpriseConfigurationFileLoader enterpriseConfigurationFileLoader, ILifecycleClient lifecycleClient)
    {
      _logger = new Logger(GetType());
      _sharedDrives = new HashSet<string>();
      _enterpriseConfigurationFileLoader = enterpriseConfigurationFileLoader;
      _lifecycleClient = lifecycleClient;
    }

    public void Unmount(string drive)
    {
      _logger.Info($"Unmount {drive}");
      UnmountInMoby(drive);
    }

    public MountResult Mount(string drive, Credential credential, Settings settings)
    {
      // The admin check runs before any request is built, so a blocked drive never reaches the
      // lifecycle client.
      if (!AllowedToShare(drive))
      {
        _logger.Error($"Mount {drive} blocked by admin");
        return MountResult.UnAuthorized;
      }

      _logger.Info($"Mount {drive}");

      return MountInMoby(drive);
    }

    public string GetFilesharingProtocol()
    {
      return "grpcfuse";
    }

    /// <summary>
    /// Sharing is allowed when there is no settings file or its SharedDrives entry is not locked.
    /// When it is locked, only listed drives pass, and a null list blocks all of them; for example,
    /// locked with ["C"] allows "C" and rejects "D".
    /// </summary>
    private bool AllowedToShare(string drive)
    {
      var enterpriseSettingsFile = _enterpriseConfigurationFileLoader.Get();
      if (enterpriseSettingsFile == null)
      {
        return true;
      }

      if (!enterpriseSettingsFile.SharedDrives.IsLocked)
      {
        return true;
      }

      return enterpriseSettingsFile.SharedDrives.Value?.Contains(drive) ?? false;
    }

    private MountResult MountInMoby(string drive)
    {
      MountRequest mr = new MountRequest
      {
        Filesystem = "//0.0.0.0/" + drive,
        Type = "fuse"
      };

      try
      {
        _lifecycleClient.Mount(mr);
        // The drive is recorded only after Mount returns without throwing.
        _sharedDrives.Add(drive);

        return MountResult.Success;
      }
      catch (Exception e)
      {
        // Every exception, including the specific ones LifecycleClient.Mount throws, ends up here
        // as a plain Failure.
        _logger.Error($"Unable to mount {drive} drive: unexpected error: {e}");
        return MountResult.Failure;
      }
    }

    private void UnmountInMoby(string drive)
    {
      // The drive is removed before the request is sent, so it leaves the set even if the unmount
      // fails.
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
      catch (Exception e)
      {
        _logger.Error($"Unable to unmount {drive} drive: unexpected error: {e}");
      }
    }

    public void DeleteShare(string drive)
    {
    }

    public bool NeedsHyperVNIC()
    {
      return false;
    }

    public void SetupProtocol(bool forceSamba)
    {
    }
  }
}
