/*
 * VM and daemon operations. RestartVm can apply a settings change before restarting. SwitchDaemon
 * takes a nullable engine mode.
 */
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.WPF
{
    public interface IActions
    {
        void Start();
        void StopVm();
        void ResetToDefault();
        void ShutdownVm();
        void MigrateVolume(string name, string volumePath);
        Task RestartVm(System.Action<Settings> changes = null);
        void SwitchDaemon(ContainerEngineMode? mode);
        void MoveVhd(string physicalPath);
        string GetDefaultVhdxDirectory();
    }
}
