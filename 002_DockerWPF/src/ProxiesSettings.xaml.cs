/*
 * A proxy settings page whose DataContext is an HttpProxySettingsViewModel. Each Refresh rebuilds
 * the model from Settings, and Apply hands off to the model.
 */
using System.Windows;
using System.Windows.Controls;
using Docker.Core;

namespace Docker.WPF
{
    /// <summary>
    /// Interaction logic for ProxiesSettings.xaml
    /// </summary>
    public partial class ProxiesSettings: IActivable
    {
        private readonly IActions _actions;
        private readonly ISettingsLoader _settingsLoader;

        private HttpProxySettingsViewModel Model
        {
            // Yields null when the DataContext is unset or of another type; OnApply tolerates
            // that.
            get { return DataContext as HttpProxySettingsViewModel; }
            set { DataContext = value; }
        }

        public ProxiesSettings(IActions actions, ISettingsLoader settingsLoader)
        {
            _actions = actions;
            _settingsLoader = settingsLoader;

            InitializeComponent();
        }

        public void Refresh(Settings settings)
        {
            // Replaces the whole model, so edits that were not applied are discarded.
            Model = HttpProxySettingsViewModel.Load(settings, _actions, _settingsLoader);
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            Model?.Apply();
        }
    }
}
