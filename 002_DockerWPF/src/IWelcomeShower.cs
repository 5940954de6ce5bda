/*
 * Shows the welcome window, which gets the settings opener.
 */
using Docker.Core.Di;

namespace Docker.WPF
{
    [ImplementedBy(typeof(WelcomeWindow))]
    public interface IWelcomeShower
    {
        void Show(ISettings settings);
    }
}
