using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// The class is designed for child jobs running on a remote peer and the progress of these jobs are echoed in the current process.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    public abstract class ChildRemoteReplicationEchoedJob : ChildBackgroundJob, IChildRemoteReplicationEchoedJob
    {
        /// <summary>
        /// Poll period for DoWaitingLoop, in milliseconds, the unit WaitOne takes.
        /// </summary>
        private const int JobStatusRefreshInterval = 1000;

        private bool _isJobStarted;

        private JobStatus _remoteJobStatus = JobStatus.Undefined;

        protected ChildRemoteReplicationEchoedJob(ChildBackgroundJobRequest request) : base(request)
        {
        }

        /// <summary>
        /// Gets or sets the progress rate.
        /// </summary>
        public override double Rate
        {
            get { return base.Rate; }
            // Once the job is done, later echoed rates are dropped so the final rate stays fixed.
            protected set
            {
                if (!IsDone)
                {
                    base.Rate = value;
                }
            }
        }

        /// <summary>
        /// Updates the job state with the given information.
        /// </summary>
        /// <param name="info">Information</param>
        public void UpdateJobInfo(BackgroundJobInfo info)
        {
            // Echoes arriving after the job is done are ignored so they cannot overwrite its final
            // state.
            if (IsDone)
            {
                return;
            }

            _remoteJobStatus = info.Status;
            // A completed remote status also triggers the start, so StartJob still runs if
            // RequestedToStart was never seen. The flag limits it to one call across repeated
            // echoes.
            if ((_remoteJobStatus == JobStatus.RequestedToStart || _remoteJobStatus.IsCompleted()) && !_isJobStarted)
            {
                // these jobs should never be started on the remote side they should be started by the local counterpart
                if (info.JobClassName == BackgroundJobType.UploadReplicaFiles.ToString())
                {
                    _isJobStarted = true;
                    StartJob();
                }

                // since there is no local counterpart for the UploadExchangeDlls it's started on remote side
                if (info.JobType == BackgroundJobType.UploadExchangeDlls)
                {
                    _isJobStarted = true;
                    StartJob();
                }
            }

            FailureReason = info.FailureReason;
            TotalWork = info.TotalWork;
            Progress = info.Progress;
            Rate = info.Rate;
            if (info.WorkUnit != null)
            {
                WorkUnit = JobProgressUnit.Parse(info.WorkUnit);
            }
        }

        /// <summary>
        /// Waiting until the remote job is finished, canceled, or failed.
        /// </summary>
        protected void DoWaitingLoop()
        {
            // Only Completed ends the loop normally. Cancellation and failure leave by exception.
            while (_remoteJobStatus != JobStatus.Completed)
            {
                // WaitOne returns true only when cancellation is signalled. Otherwise it returns
                // after one interval.
                if (CancellationToken.WaitHandle.WaitOne(JobStatusRefreshInterval))
                {
                    CancellationToken.ThrowIfCancellationRequested();
                }

                if (_remoteJobStatus == JobStatus.UserCanceled)
                {
                    Cancel();
                }

                if (_remoteJobStatus == JobStatus.Failed)
                {
                    // Rethrows the exception the remote side reported through the last echoed
                    // FailureReason.
                    throw FailureReason.ServerException.Exception;
                }
            }
        }
    }
}
