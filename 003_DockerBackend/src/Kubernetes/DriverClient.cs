/*
 * Sends Kubernetes start, stop and reset commands as JSON over a named pipe. Each public method
 * wraps an action name in a DriverCommand and hands it to PipeUtils.Send. Send failures are logged
 * with their message and are not passed to the caller.
 */
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Pipe;
using Newtonsoft.Json;

namespace Docker.Backend.Kubernetes
{
  /// <summary>
  /// Serialized with the JSON names "action" and "showKubernetesSystemContainers"; ForAction leaves
  /// the flag at false.
  /// </summary>
  public class DriverCommand
  {
    [JsonProperty("action")]
    public string Action { get; set; }

    [JsonProperty("showKubernetesSystemContainers")]
    public bool ShowKubernetesSystemContainers { get; set; }

    public static DriverCommand ForAction(string action)
    {
      return new DriverCommand { Action = action };
    }
  }

  public class DriverClient: IDriverClient
  {
    private readonly string _pipeName;
    private readonly Logger _logger = new Logger("DriverClient");

    public DriverClient() : this("dockerGuiToDriver") { }

    private DriverClient(string pipeName)
    {
      _pipeName = pipeName;
    }

    /// <summary>
    /// As an async void method, it returns to the caller at the first await, and the caller cannot
    /// observe when or whether the send finished.
    /// </summary>
    public async void StartKubernetes()
    {
      await Send(DriverCommand.ForAction("kube-start"));
    }

    public async void StopKubernetes()
    {
      await Send(DriverCommand.ForAction("kube-stop"));
    }

    public async void ResetKubernetes()
    {
      await Send(DriverCommand.ForAction("kube-reset"));
    }

    /// <summary>
    /// Any exception is caught here, so the only trace of a failed send is the error log line.
    /// </summary>
    private async Task Send(object command)
    {
      try
      {
        await PipeUtils.Send(_pipeName, command);
      }
      catch (System.Exception e)
      {
        _logger.Error(e.Message);
      }
    }
  }
}
