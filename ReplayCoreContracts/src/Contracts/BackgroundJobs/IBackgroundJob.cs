/*
 * Declares the contract of a background job that the service queues, runs and reports: its
 * identity, type and request, status and progress counters, timings, failure details and the Task
 * it runs on. Callers start it with StartJob, follow it through the Starting, Running, Ended and
 * Changed events, and stop or await it with Cancel and Wait. SetBlocked takes the job that holds
 * this one back and a reason, and BlockerJobId exposes the blocker's id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.BackgroundJobs
{
    public interface IBackgroundJob : IProlongedAction
    {
        event EventHandler<BackgroundJobEventArgs> Starting;

        event EventHandler<BackgroundJobEventArgs> Running;

        event EventHandler<BackgroundJobEventArgs> Ended;

        event EventHandler<BackgroundJobEventArgs> Changed;

        event EventHandler<EventArgs> QueuedJobIsCanceled;

        Guid Id { get; }

        string IdLogString { get; }

        string JobLoggingName { get; }

        BackgroundJobType JobType { get; }

        BackgroundJobKind JobKind { get; }

        BackgroundJobRequest Request { get; }

        JobProgressUnit WorkUnit { get; }

        JobStatus Status { get; }

        CancellationToken CancellationToken { get; }

        bool IsCancelable { get; set; }

        bool HasStarted { get; }

        bool IsDone { get; }

        Guid BlockerJobId { get; }

        uint PercentProgress { get; }

        ulong Progress { get; }

        ulong TotalWork { get; }

        double Rate { get; }

        string Phase { get; }

        string Summary { get; }

        WCFClientBase.ServerError FailureReason { get; }

        Exception FailureReasonException { get; }

        TimeSpan EstimatedTimeRemaining { get; }

        TimeSpan ElapsedTime { get; }

        DateTime CreationTime { get; }

        DateTime StartTime { get; }

        DateTime EndTime { get; }

        Task Task { get; }

        IBackgroundJobReportingComponent ReportingComponent { get; }

        BackgroundJobInfo SelectInfo();

        /// <summary>
        /// ShouldStartNextTry and NextTryEvent serve retries after a failed try; the observable
        /// yields JobRetrySignal values that say whether to go on, retry now or stop.
        /// </summary>
        bool ShouldStartNextTry();

        IObservable<JobRetrySignal> NextTryEvent(BackgroundJobInfo jobInfo);

        void StartJob();

        void Cancel();

        void Wait();

        bool Wait(int millisecondsTimeout);

        void SetBlocked(IBackgroundJob by, string why);

        void UpdateJobRequest(BackgroundJobRequest request);
    }
}
