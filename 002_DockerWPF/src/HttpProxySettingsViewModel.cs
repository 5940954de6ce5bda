/*
 * Holds editable copies of the four proxy settings for a WPF panel and raises PropertyChanged on
 * each set. The values go back to the settings only when Apply hands a change to the VM restart
 * action.
 */
using Docker.Core;

namespace Docker.WPF
{
    /// <summary>
    /// The proxies panel: the system's proxy or the manual HTTP and HTTPS proxies with their
    /// exceptions; applying them restarts the VM with those values.
    /// </summary>
    public class HttpProxySettingsViewModel : BindableBase
    {
        private IActions _actions;
        private bool _useManualProxy;
        private string _httpProxy;
        private string _httpsProxy;
        private string _proxyExclude;

        /// <summary>
        /// The fields are set in an object initializer, bypassing the property setters, so loading
        /// raises no PropertyChanged.
        /// </summary>
        public static HttpProxySettingsViewModel Load(Settings settings, IActions actions, ISettingsLoader settingsLoader)
        {
            return new HttpProxySettingsViewModel
            {
                _actions = actions,
                _useManualProxy = settings.ProxyHttpMode,
                _httpProxy = settings.OverrideProxyHttp,
                _httpsProxy = settings.OverrideProxyHttps,
                _proxyExclude = settings.OverrideProxyExclude
            };
        }

        public bool UseManualProxy
        {
            get { return _useManualProxy; }
            // The event fires even when the value is unchanged, since the setter makes no equality
            // check.
            set { _useManualProxy = value; OnPropertyChanged(); }
        }

        public string HttpProxy
        {
            get { return _httpProxy; }
            set { _httpProxy = value; OnPropertyChanged(); }
        }

        public string HttpsProxy
        {
            get { return _httpsProxy; }
            set { _httpsProxy = value; OnPropertyChanged(); }
        }

        public string ProxyExclude
        {
            get { return _proxyExclude; }
            set { _proxyExclude = value; OnPropertyChanged(); }
        }

        public void Apply()
        {
            // The lambda captures this object, so it reads the property values when RestartVm runs
            // it, not when Apply is called.
            _actions.RestartVm(settings =>
            {
                // All four values are written together, so the manual proxies are stored even when
                // the system proxy is chosen.
                settings.ProxyHttpMode = UseManualProxy;
                settings.OverrideProxyHttp = HttpProxy;
                settings.OverrideProxyHttps = HttpsProxy;
                settings.OverrideProxyExclude = ProxyExclude;
            });
        }
    }
}
