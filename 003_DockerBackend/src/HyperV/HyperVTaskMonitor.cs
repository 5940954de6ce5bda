/*
 * Lets callers await Hyper-V CIM jobs. The monitor subscribes to modification events on
 * CIM_ConcreteJob instances and keeps one AwaitableHyperVJob per InstanceID, updating it on each
 * event. A job's task completes once its state reaches the completion threshold. When the event
 * stream ends or fails, every tracked job, and any registered afterwards, ends with cancellation
 * or with the stream's error. Dispose stops the subscription, cancels the CIM operation and
 * cancels pending waits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Management.Infrastructure.Options;
using SimCim.Core;
using SimCim.Root.Virtualization.V2;

namespace Docker.Backend.HyperV
{
    public class HyperVTaskMonitor : IDisposable
    {
        private readonly CimOperationOptions               _options;
        private readonly IInfrastructureObjectScope        _scope;
        private readonly IDisposable                       _subscription;
        /// <summary>
        /// Its token goes into the CIM options, so cancelling it stops the event operation.
        /// </summary>
        private readonly CancellationTokenSource           _cts     = new CancellationTokenSource();
        private readonly Dictionary<string, AwaitableHyperVJob> _jobs    = new Dictionary<string, AwaitableHyperVJob>();

        /// <summary>
        /// Records how the event stream ended, so jobs registered after the end can be ended at
        /// once.
        /// </summary>
        private readonly TaskCompletionSource<int> _observerCompletion = new TaskCompletionSource<int>();

        public HyperVTaskMonitor(IInfrastructureObjectScope scope)
        {
            _scope = scope;
            _options = new CimOperationOptions {CancellationToken = _cts.Token};

            _subscription = _scope.SubscribeToEvents<InstanceModificationEvent>(
                1,
                "TargetInstance ISA 'CIM_ConcreteJob'",
                _options)
                    .Subscribe(OnNext, OnError, OnCompleted);
        }

        public void Dispose()
        {
            _subscription.Dispose();
            _cts.Cancel();
            lock (_jobs)
            {
                // TrySetCanceled inside Cancel leaves jobs that already completed with their
                // result.
                foreach (var job in _jobs) job.Value.Cancel();
            }
        }

        private void OnCompleted()
        {
            _observerCompletion.SetResult(0);
            EndUnfinishedJobs();
        }

        private void OnError(Exception err)
        {
            _observerCompletion.TrySetException(err);
            EndUnfinishedJobs();
        }

        /// <summary>
        /// Without events no job finishes any more: its waiters get the subscription's error, or
        /// are cancelled when the events just ended.
        /// </summary>
        private void EndUnfinishedJobs()
        {
            lock (_jobs)
            {
                // The faulted task's Exception is an AggregateException, so InnerException is the
                // subscription error; after a normal end it is null and jobs are cancelled.
                foreach (var job in _jobs) job.Value.End(_observerCompletion.Task.Exception?.InnerException);
            }
        }

        private void OnNext(BookmarkedEvent<InstanceModificationEvent> ev)
        {
            // Maps the event's target instance to a job object, then finds or creates its
            // awaitable and applies this version.
            var job = (CIMConcreteJob)_scope.Mapper.Create(_scope, ev.Event.TargetInstance);
            var awaitableJob = AwaitableFor(job);

            awaitableJob.Update(job);
        }

        public AwaitableHyperVJob AwaitableFor(CIMConcreteJob job)
        {
            lock (_jobs)
            {
                AwaitableHyperVJob existingValue;
                // Keyed by InstanceID: a job seen earlier returns the same object, so all waiters
                // share one task.
                if (_jobs.TryGetValue(job.InstanceID, out existingValue)) return existingValue;
                var value = new AwaitableHyperVJob(job);
                _jobs.Add(job.InstanceID, value);
                // If the stream has already ended, no event will ever finish this job, so it ends
                // here; a job already complete keeps its result because End only tries to set the
                // task.
                if (_observerCompletion.Task.IsCompleted) value.End(_observerCompletion.Task.Exception?.InnerException);
                return value;
            }
        } 
    }

    /// <summary>
    /// Holds the latest version of one job and a task that completes on the first version at or
    /// above the threshold.
    /// </summary>
    public class AwaitableHyperVJob
    {
        private                         CIMConcreteJob                _job;
        private readonly TaskCompletionSource<CIMConcreteJob> _jobCompletedPromise = new TaskCompletionSource<CIMConcreteJob>();

        /// <summary>
        /// Any state at or above this value counts as finished, since the check uses &gt;=.
        /// </summary>
        private const ushort JobCompleted = 7;

        public AwaitableHyperVJob(CIMConcreteJob job)
        {
            Update(job);
        }

        public CIMConcreteJob CurrentVersion
        {
            get
            {
                // The lock on the promise object serializes reads with Update.
                lock (_jobCompletedPromise) return _job;
            }
        }

        public Task<CIMConcreteJob> WaitForCompletionOrFailureAsync()
        {
            // Completes with the job version that reached the threshold, or faults or is cancelled
            // when the job is ended first.
            return _jobCompletedPromise.Task;
        }

        public void Update(CIMConcreteJob job)
        {
            lock (_jobCompletedPromise)
            {
                _job = job;
                // Later updates still refresh CurrentVersion but cannot change a result already
                // set.
                if (job.JobState >= JobCompleted) _jobCompletedPromise.TrySetResult(job);
            }
        }

        public void Cancel()
        {
            lock (_jobCompletedPromise) _jobCompletedPromise.TrySetCanceled();
        }

        public void End(Exception error)
        {
            lock (_jobCompletedPromise)
            {
                if (error == null) _jobCompletedPromise.TrySetCanceled();
                else _jobCompletedPromise.TrySetException(error);
            }
        }
    }
}
