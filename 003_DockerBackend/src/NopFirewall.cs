/*
 * IFirewall that does nothing: it opens no ports, removes no rules and returns empty debug info.
 */
using Docker.Core;

namespace Docker.Backend
{
  public class NopFirewall : IFirewall
  {
    public NopFirewall()
    {
    }

    public string GetDebugInfo()
    {
      return "";
    }

    public void OpenPorts(Settings settings)
    {
    }

    public void RemoveRules()
    {
    }
  }
}
