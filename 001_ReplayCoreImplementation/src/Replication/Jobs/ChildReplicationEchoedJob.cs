/*
 * Tracks a child job that mirrors a job running elsewhere. UpdateJobInfo copies the reported
 * status, failure reason, totals, progress, rate and work unit into this job. DoWaitingLoop blocks
 * the job's thread until that copied status turns Successful. The two methods meet only through
 * _remoteJobStatus, so UpdateJobInfo must keep being called while the loop runs, or the loop ends
 * only on cancellation.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Reporting.Contracts;
using Replay.Reporting.Implementation;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Replication.Jobs
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    public abstract class ChildReplicationEchoedJob : ChildReplicationJob, IChildReplicationEchoedJob
    {
        /// <summary>
        /// Holds the last status pushed by UpdateJobInfo. It starts at the enum's zero value and is
        /// read by DoWaitingLoop on each poll.
        /// </summary>
        private JobStatus _remoteJobStatus = default(JobStatus);

        /// <summary>
        /// Milliseconds DoWaitingLoop waits between status checks.
        /// </summary>
        private const int JobStatusRefreshInterval = 1000;

        protected ChildReplicationEchoedJob(ChildBackgroundJobRequest request) : base(request) 
        {
        }

        public override double Rate
        {
            get { return base.Rate; }
            protected set
            {
                // Once the job is done, later rate reports are dropped so the final rate stays
                // unchanged.
                if (this.IsDone)
                    return;

                base.Rate = value;
            }
        }

        public void UpdateJobInfo(BackgroundJobInfo info)
        {
            // Echoes that arrive after this job has finished are ignored so they cannot overwrite
            // its final state.
            if (this.IsDone)
            {
                return;
            }

            _remoteJobStatus = info.Status;
            FailureReason = info.FailureReason;
            TotalWork = info.TotalWork;
            Progress = info.Progress;
            Rate = info.Rate;

            // A null unit name keeps the current WorkUnit.
            if (info.WorkUnit != null)
                WorkUnit = JobProgressUnit.Parse(info.WorkUnit);
        }

        protected void DoWaitingLoop()
        {
            while (_remoteJobStatus != JobStatus.Successful)
            {
                // WaitOne returns true early when cancellation is signalled, and the next line
                // then throws OperationCanceledException. Otherwise it times out after one second
                // and the status is checked again.
                if (CancellationToken.WaitHandle.WaitOne(JobStatusRefreshInterval))
                {
                    CancellationToken.ThrowIfCancellationRequested();
                }

                if (_remoteJobStatus == JobStatus.Cancelled)
                {
                    Cancel();
                }

                // A remote failure is rethrown here as the server exception carried in
                // FailureReason, which UpdateJobInfo sets together with the status.
                if (_remoteJobStatus == JobStatus.Failed)
                {
                    throw FailureReason.ServerException.Exception;
                }
            }
        }
    }
}
