/*
 * Daemon settings handler for Linux that reads the daemon options string from Settings, applies
 * new JSON through the actions object, and points a hyperlink at the Linux configuration-file
 * section of the dockerd docs.
 */
using System;
using System.Windows.Documents;
using Docker.Core;

namespace Docker.WPF
{
    internal class LinuxDaemonSettingsHandler : IDaemonSettingsHandler
    {
        private readonly IActions _actions;

        public LinuxDaemonSettingsHandler(IActions actions)
        {
            _actions = actions;
        }

        public void SetDocumentationUrl(Hyperlink hyperlink)
        {
            hyperlink.NavigateUri = new Uri("https://docs.docker.com/engine/reference/commandline/dockerd/#linux-configuration-file");
        }

        public void ApplyDaemonJson(string json)
        {
            // RestartVm gets a callback that writes the JSON into DaemonOptions, the same property
            // GetDaemonJson reads back.
            _actions.RestartVm(a => a.DaemonOptions = json);
        }

        public string GetDaemonJson(Settings pinataSettings)
        {
            return pinataSettings.DaemonOptions;
        }
    }
}
