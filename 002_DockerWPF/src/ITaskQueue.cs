/*
 * A task queue whose Started and Ended events use delegate types declared on TaskQueue. Queueing
 * returns a Task of bool.
 */
using System;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.WPF
{
    [ImplementedBy(typeof(TaskQueue))]
    public interface ITaskQueue
    {
        event TaskQueue.VoidDelegate Started;
        event TaskQueue.BoolDelegate Ended;

        Task<bool> Queue(Action task);

        Task<bool> QueueWithWaitMessage(string message, Action task);

        void Shutdown(string message, Action finalTask);

        void Shutdown();
    }
}
