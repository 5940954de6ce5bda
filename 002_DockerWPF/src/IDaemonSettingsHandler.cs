/*
 * Turns the settings into daemon JSON and applies JSON back. It also sets a documentation
 * hyperlink.
 */
using System.Windows.Documents;
using Docker.Core;

namespace Docker.WPF
{
    internal interface IDaemonSettingsHandler
    {
        string GetDaemonJson(Settings pinataSettings);

        void ApplyDaemonJson(string json);

        void SetDocumentationUrl(Hyperlink hyperlink);
    }
}
