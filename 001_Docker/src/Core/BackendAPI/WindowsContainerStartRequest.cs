namespace Docker.Core.BackendAPI
{
    public class WindowsContainerStartRequest
    {
        public Settings Settings { get; set; }
        public string DaemonJSON { get; set; }

        /// <summary>
        /// The user's folder of registry certificates (certs.d).
        /// </summary>
        public string UserCertsDirectory { get; set; }
    }
}
