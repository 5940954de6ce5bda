namespace Docker.Core
{
    /// <summary>
    /// The Windows firewall rules that the engine's ports need.
    /// </summary>
    public interface IFirewall
    {
        string GetDebugInfo();
        void OpenPorts(Settings settings);
        void RemoveRules();
    }
}
