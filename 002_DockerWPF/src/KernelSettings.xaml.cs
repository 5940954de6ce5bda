/*
 * A settings page for the VM's sysctl configuration. Refresh fills the text box from Settings.
 * Apply restarts the VM with the edited text stored into the settings, and any exception is shown
 * on an error label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Docker.Core;

namespace Docker.WPF
{
    /// <summary>
    /// Interaction logic for KernelSettings.xaml
    /// </summary>
    public partial class KernelSettings : IActivable
    {
        private readonly IActions _actions;

        public KernelSettings(IActions actions)
        {
            _actions = actions;
            InitializeComponent();
        }

        public void Refresh(Settings settings)
        {
            SysCtlConfText.Text = settings.SysCtlConf;
        }

        private void Apply(object sender, RoutedEventArgs eventArgs)
        {
            try
            {
                // Carriage returns are stripped so Windows line endings become plain newlines:
                // "a=1\r\nb=2" is saved as "a=1\nb=2".
                _actions.RestartVm(settings => settings.SysCtlConf = SysCtlConfText.Text.Replace("\r", ""));
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
        }
    }
}
