/*
 * A WPF login window for the cloud account. The constructor fills in the user name from stored
 * basic credentials. Login checks the typed name and password through the credential manager. On
 * success it records an analytics event, clears the explicitly-logged-out flag in settings and
 * closes. On failure it keeps the window open, outlines both fields in red and empties the
 * password box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Docker.WPF.Tracking;

namespace Docker.WPF.CloudFederation
{
    /// <summary>
    /// Interaction logic for LoginDialog.xaml
    /// </summary>
    public partial class LoginDialog : Window
    {
        private readonly CredentialManager _credManager;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IAnalytics _analytics;

        public LoginDialog(CredentialManager credManager, ISettingsLoader settingsLoader, IAnalytics analytics)
        {
            _credManager = credManager;
            _settingsLoader = settingsLoader;
            _analytics = analytics;

            this.InitializeComponent();

            // Lets a WPF window that is opened without blocking from a Windows Forms host still
            // get keyboard input.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(this);
            var defaultCredentials = _credManager.LoadBasicCredentials(false);
            // When nothing is stored, the user name box is left empty.
            if (defaultCredentials != null)
            {
                this.txtUserName.Text = defaultCredentials.User;
            }
        }

        private void OnGoToDockerCloud(object sender, RoutedEventArgs e)
        {
            _analytics.Track(AnalyticEvents.ActionLoginGoToDockerCloud, null);
            System.Diagnostics.Process.Start("https://cloud.docker.com");
        }

        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            var credentials = new Docker.Core.Credential(this.txtUserName.Text, this.txtPassword.Password);
            // The window stays disabled while the check is awaited, so a second click cannot start
            // a parallel login. It is enabled again before either branch runs.
            this.IsEnabled = false;
            // Any non-null result counts as a valid login.
            var loginSucceeded = await _credManager.ValidateBasicCredentialsAsync(credentials) != null;
            this.IsEnabled = true;
            if (loginSucceeded)
            {
                _analytics.Track(AnalyticEvents.ActionLoginSucceded, null);
                // No analytics object is passed, so this settings save is not tracked here.
                _settingsLoader.SaveChanges(s => s.SwarmFederationExplicitlyLoggedOut = false, null);

                Close();
            }
            else
            {
                // The red borders are never reset in this class, so they stay after a later
                // successful retry.
                this.txtUserName.BorderBrush = new SolidColorBrush(Colors.Red);
                this.txtPassword.BorderBrush = new SolidColorBrush(Colors.Red);
                this.txtPassword.Password = "";
            }
        }
    }
}
