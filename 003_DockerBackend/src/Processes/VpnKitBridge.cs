/*
 * Runs the bridge executable in one of two modes through a single ExternalProcess. Start listens
 * on a Hyper-V socket address built from HyperVGuids.DockerVpnkitBridge, with no identity
 * recorder. StartWsl talks over stdio to the named WSL distro and passes the identity recorder.
 * Stop ends whichever was started.
 */
using Docker.Core;

namespace Docker.Backend.Processes
{
  public class VpnKitBridge : IVpnKitBridge
  {
    private readonly ExternalProcess _bridgeProcess;
    private readonly WindowsIdentityRecorder _identityRecorder;

    public VpnKitBridge(WindowsIdentityRecorder identityRecorder)
    {
      _identityRecorder = identityRecorder;
      _bridgeProcess = new ExternalProcess(GetType(), "vpnkit-bridge.exe", true);
    }

    public void Start()
    {
      _bridgeProcess.Start($"--addr listen://00000000-0000-0000-0000-000000000000/{HyperVGuids.DockerVpnkitBridge} host", null, null, null);
    }

    public void Stop()
    {
      _bridgeProcess.Stop();
    }

    public void StartWsl(string distro)
    {
      _bridgeProcess.Start($"--addr stdio --wsl-distro {distro} host", null, null, _identityRecorder);
    }
  }
}
