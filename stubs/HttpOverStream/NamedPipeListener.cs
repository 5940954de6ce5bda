// Stand-in for HttpOverStream's named-pipe listener: accepts connections on a named pipe (on Mono,
// the Unix socket /tmp/CoreFxPipe_<name>), several at once. Mono can't open a pipe with a
// PipeSecurity, so the security that it is given is not applied.
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Logging;

namespace HttpOverStream.NamedPipe
{
    public class NamedPipeListener
    {
        private readonly string _pipeName;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private NamedPipeServerStream _waiting;

        public NamedPipeListener(string pipeName, ILoggerFactory loggerFactory, PipeSecurity pipeSecurity)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Hands each connected pipe to onConnection, on its own task, until Stop.
        /// </summary>
        public async Task ListenAsync(Func<NamedPipeServerStream, Task> onConnection)
        {
            while (!_stop.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                _waiting = pipe;
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    pipe.Dispose();
                    return;
                }
                var _ = Task.Run(() => onConnection(pipe));
            }
        }

        public void Stop()
        {
            _stop.Cancel();
            _waiting?.Dispose();
        }
    }
}
