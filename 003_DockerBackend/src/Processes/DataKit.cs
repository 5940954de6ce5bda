/*
 * Runs com.docker.db.exe as a child process behind IDataKit, which the ImplementedBy attribute
 * maps to DataKit. Start launches it with a named-pipe URL and the identity recorder, and Stop
 * ends it.
 */
using Docker.Core.Di;

namespace Docker.Backend.Processes
{
    public class DataKit : IDataKit
    {
        private readonly ExternalProcess _process;
        private readonly WindowsIdentityRecorder _identityRecorder;

        public DataKit(WindowsIdentityRecorder identityRecorder)
        {
            _identityRecorder = identityRecorder;
            _process = new ExternalProcess(GetType(), "com.docker.db.exe", false);
        }

        public void Start()
        {
            // The escaped literal becomes the Windows named pipe path \\.\pipe\dockerDataBase, and
            // "--color never" turns off colored output.
            _process.Start("--url \\\\.\\pipe\\dockerDataBase --color never", null, _identityRecorder);
        }

        public void Stop()
        {
            _process.Stop();
        }
    }

    [ImplementedBy(typeof(DataKit))]
    public interface IDataKit
    {
        void Start();
        void Stop();
    }
}
