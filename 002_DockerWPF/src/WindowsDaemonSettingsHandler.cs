/*
 * Daemon settings handler for Windows that reads the Windows daemon options string from Settings,
 * applies new JSON through the actions object, and points a hyperlink at the Windows
 * configuration-file section of the dockerd docs.
 */
using System;
using System.Windows.Documents;
using Docker.Core;

namespace Docker.WPF
{
    internal class WindowsDaemonSettingsHandler : IDaemonSettingsHandler
    {
        private readonly IActions _actions;

        public WindowsDaemonSettingsHandler(IActions actions)
        {
            _actions = actions;
        }

        public void SetDocumentationUrl(Hyperlink hyperlink)
        {
            hyperlink.NavigateUri = new Uri("https://docs.docker.com/engine/reference/commandline/dockerd/#windows-configuration-file");
        }

        public void ApplyDaemonJson(string json)
        {
            // RestartVm gets a callback that writes the JSON into WindowsDaemonOptions, leaving
            // DaemonOptions untouched; GetDaemonJson reads the same Windows property back.
            _actions.RestartVm(a => a.WindowsDaemonOptions = json);
        }

        public string GetDaemonJson(Settings pinataSettings)
        {
            return pinataSettings.WindowsDaemonOptions;
        }
    }
}
