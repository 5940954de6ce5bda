using Microsoft.Win32;

namespace Docker.Backend.HyperV
{
    /// <summary>
    /// The Hyper-V socket services that the VM offers the host, registered under Hyper-V's guest
    /// communication services. Their ids follow Hyper-V's template for a Linux guest's vsock port.
    /// </summary>
    public class HyperVGuids : IHyperVGuids
    {
        private const string GuestCommunicationServices = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\GuestCommunicationServices";

        public static readonly System.Guid DockerVpnkitBridge = VsockPort(0x30D48B34);

        private static readonly (System.Guid Id, string Name)[] Services = { (DockerVpnkitBridge, "Docker VPNKit bridge") };

        private static System.Guid VsockPort(uint port) => new System.Guid($"{port:x8}-facb-11e6-bd58-64006a7986d3");

        public void Install()
        {
            foreach (var (id, name) in Services)
            {
                using (var key = Registry.LocalMachine.CreateSubKey($"{GuestCommunicationServices}\\{id:D}"))
                {
                    key.SetValue("ElementName", name);
                }
            }
        }

        public void Remove()
        {
            foreach (var (id, _) in Services)
            {
                Registry.LocalMachine.DeleteSubKeyTree($"{GuestCommunicationServices}\\{id:D}", false);
            }
        }
    }
}
