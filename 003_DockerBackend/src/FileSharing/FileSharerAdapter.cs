/*
 * Forwards every file-sharing call to one of two sharers chosen at run time. It starts on the
 * Samba sharer. SetupProtocol then picks Samba or the gRPC FUSE sharer, using the experimental
 * features reported by the Go backend client. Mount, Unmount, DeleteShare, the protocol name and
 * the Hyper-V NIC query all go to whichever sharer was picked last, so SetupProtocol must run
 * before mounting if the FUSE sharer is wanted.
 */
using Docker.Core;
using Docker.Core.GoBackend;
using Docker.Core.Mounting;

namespace Docker.Backend.FileSharing
{
  public class FileSharerAdapter : IFileSharer
  {
    private readonly IGoBackendClient _goBackendClient;
    private readonly ISambaShare _sambaShare;
    private readonly IGrpcFuse _grpcFuse;
    private readonly ILogger _logger;
    /// <summary>
    /// Target of every forwarded call; it holds the Samba sharer until SetupProtocol replaces it.
    /// </summary>
    private IFileSharer _currentFileSharer;

    public FileSharerAdapter(IGoBackendClient goBackendClient, ISambaShare sambaShare, IGrpcFuse grpcFuse)
    {
      _logger = new Core.Logger(GetType());
      _goBackendClient = goBackendClient;
      _sambaShare = sambaShare;
      _grpcFuse = grpcFuse;
      _currentFileSharer = sambaShare;
    }

    public void SetupProtocol(bool forceSamba)
    {
      // .Result blocks until the feature query completes, and a failure of that task surfaces here
      // as an AggregateException.
      var config = _goBackendClient.GetExperimentalFeatures().Result;

      // forceSamba overrides the feature flag: with the feature on and forceSamba true, Samba is
      // still chosen.
      if (config.GRPCFUSEFeature() && !forceSamba)
      {
        _currentFileSharer = _grpcFuse;
      }
      else
      {
        _currentFileSharer = _sambaShare;
      }
    }

    public void Unmount(string drive)
    {
      _currentFileSharer.Unmount(drive);
    }

    public MountResult Mount(string drive, Credential credential, Settings settings)
    {
      return _currentFileSharer.Mount(drive, credential, settings);
    }

    public void DeleteShare(string drive)
    {
      _currentFileSharer.DeleteShare(drive);
    }

    public string GetFilesharingProtocol()
    {
      return _currentFileSharer.GetFilesharingProtocol();
    }

    public bool NeedsHyperVNIC()
    {
      return _currentFileSharer.NeedsHyperVNIC();
    }
  }
}
