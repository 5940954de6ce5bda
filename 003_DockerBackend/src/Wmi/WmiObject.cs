using System.Management;

namespace Docker.Backend.Wmi
{
    /// <summary>
    /// One WMI instance that WmiObjectFactory found.
    /// </summary>
    public class WmiObject
    {
        public WmiObject(ManagementBaseObject managementObject)
        {
            ManagementObject = managementObject;
        }

        public ManagementBaseObject ManagementObject { get; }
    }
}
