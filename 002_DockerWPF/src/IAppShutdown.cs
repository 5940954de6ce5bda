/*
 * A single method for shutting down the application.
 */
namespace Docker.WPF
{
    public interface IAppShutdown
    {
        void Shutdown();
    }
}
