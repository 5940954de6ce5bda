/*
 * Opens settings, optionally at a named panel. An empty name is the default.
 */
namespace Docker.WPF
{
    public interface ISettings
    {
        void Open(string defaultPanelName = "");
    }
}
