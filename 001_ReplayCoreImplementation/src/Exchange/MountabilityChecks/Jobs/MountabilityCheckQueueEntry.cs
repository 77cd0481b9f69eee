/*
 * Wraps one queued mountability check request and drives it through Pending, Running and then
 * Completed, Cancelled or Failed. StartMountabilityCheck hands the request to the background job
 * service and chains one continuation for each end state. Each of those continuations, and Cancel
 * when no job exists, records the outcome and reports back to the owning queue through
 * MountabilityQueueEntryCompleted, so the queue can drop the entry and start another. Status has a
 * public setter because the queue service rewrites Failed to Cancelled.
 */
namespace Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Contracts.BackgroundJobs;
    using Contracts.Exchange.MountabilityChecks;
    using Replay.Localization;
    using Replay.Logging;
    using HE = Replay.Localization.Base.Contracts.SafeFormatter;

    public class MountabilityCheckQueueEntry : IMountabilityCheckQueueEntry
    {
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The request is reused on every start and is the only source of RecoveryPointId.
        /// </summary>
        private readonly MountabilityCheckJobRequest _mountabilityCheckJobRequest;
        private readonly IMountabilityCheckQueueService _queue;
        private readonly IBackgroundJobService _backgroundJobService;

        /// <summary>
        /// Constructor for the MountabilityCheckQueueEntry.
        /// </summary>
        /// <param name="mountabilityCheckJobRequest">The constructor message.</param>
        /// <param name="mountabilityQueueService">The IMountabilityQueueService.</param>
        /// <param name="backgroundJobService">The IBackgroundJobService.</param>
        public MountabilityCheckQueueEntry(MountabilityCheckJobRequest mountabilityCheckJobRequest, IMountabilityCheckQueueService mountabilityQueueService, IBackgroundJobService backgroundJobService)
        {
            _mountabilityCheckJobRequest = mountabilityCheckJobRequest;
            _backgroundJobService = backgroundJobService;
            _queue = mountabilityQueueService;

            // A fresh Guid per entry, which is what the queue's FindEntry matches on.
            Id = Guid.NewGuid();
            // The queue service starts an entry only while it is Pending.
            Status = MountabilityCheckQueueEntryStatus.Pending;
        }

        /// <summary>
        /// Gets the recovery point Id.
        /// </summary>
        public string RecoveryPointId
        {
            get
            {
                return _mountabilityCheckJobRequest.RecoveryPointId;
            }
        }

        /// <summary>
        /// Gets the mountability check job.
        /// </summary>
        public IMountabilityCheckJob MountabilityCheckJob { get; private set; }

        /// <summary>
        /// Gets the entry Id.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets the Entry status.
        /// </summary>
        public MountabilityCheckQueueEntryStatus Status { get; set; }

        /// <summary>
        /// Gets the last error.
        /// </summary>
        public Exception LastError { get; private set; }

        /// <summary>
        /// Cancels the mountability check, if possible.
        /// </summary>
        public void Cancel()
        {
            // Adds a Job Id logging context for the scope of the cancel; it is empty when no job
            // has been started yet.
            using (NDLC.Push("Job Id", MountabilityCheckJob == null ? string.Empty : MountabilityCheckJob.IdLogString))
            {
                _logger.Info("Canceling mountability check on recovery point Id {0}", RecoveryPointId);
                // A second cancel, for example from both queue overflow and recovery point
                // deletion, returns here without touching the job again.
                if (Status == MountabilityCheckQueueEntryStatus.Cancelled)
                    return;

                if (MountabilityCheckJob != null)
                {
                    // Wait blocks until the job settles, which is why callers in the queue service
                    // invoke Cancel outside their lock.
                    MountabilityCheckJob.Cancel();
                    try
                    {
                        MountabilityCheckJob.Wait();
                    }
                    catch (AggregateException e)
                    {
                        // Cancelled or faulted tasks do throw exceptions when waiting on them - we don't care when they are in cancel process.
                        _logger.DebugException(e, "Task for mountability check '{0}' threw an exception while cancelling. That's to be expected", MountabilityCheckJob.Id);
                    }
                }
                else
                {
                    // With no job, no continuation will ever run, so the entry reports itself done
                    // here so that the queue removes it.
                    Status = MountabilityCheckQueueEntryStatus.Cancelled;
                    _queue.MountabilityQueueEntryCompleted(this);
                }

                // Once the wait returns, the entry ends as Cancelled whichever continuation ran
                // meanwhile.
                Status = MountabilityCheckQueueEntryStatus.Cancelled;
            }
        }

        /// <summary>
        /// Starts the mountability check on the background thread pool.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception thrown here should fail the transfer")]
        public void StartMountabilityCheck()
        {
            // A restart is allowed only when there is no job yet or the previous one is done;
            // otherwise this throws with the running job's Id.
            if (MountabilityCheckJob != null && !MountabilityCheckJob.IsDone)
            {
                throw new InvalidOperationException(HE.Format(ExchangeLocalization.Culture,
                    ExchangeLocalization.AttemptingToStartMountabilityTaskWhileItIsAlreadyOutstanding, MountabilityCheckJob.Id));
            }

            // Status is Running before the push, so if PushJobToStart throws, the entry stays
            // Running and EnqueueMountabilityCheck removes it from the queue.
            Status = MountabilityCheckQueueEntryStatus.Running;
            MountabilityCheckJob = (IMountabilityCheckJob)_backgroundJobService.PushJobToStart(_mountabilityCheckJobRequest);
            using (NDLC.Push("Job Id", MountabilityCheckJob.IdLogString))
            {
                // Each continuation is filtered by a single JobStatusFlags value, so exactly the
                // handler that matches the job's end state reports back to the queue.
                MountabilityCheckJob.ContinueWith(OnJobSucceeded, JobStatusFlags.Completed, true).ContinueWith(OnJobCancelled, JobStatusFlags.Cancelled, true).ContinueWith(OnJobFailed, JobStatusFlags.Faulted, true);
            }
        }

        private void OnJobCancelled()
        {
            _logger.Info("Mountability task '{0}' was canceled", MountabilityCheckJob.Id);
            Status = MountabilityCheckQueueEntryStatus.Cancelled;
            _queue.MountabilityQueueEntryCompleted(this);
        }

        private void OnJobSucceeded()
        {
            _logger.Info("Mountability task '{0}' completed successfully", MountabilityCheckJob.Id);
            Status = MountabilityCheckQueueEntryStatus.Completed;
            _queue.MountabilityQueueEntryCompleted(this);
        }

        private void OnJobFailed(BackgroundJobInfo jobInfo)
        {
            // The failure exception is read through FailureReason.ServerException on the job info
            // passed by the faulted continuation.
            var exception = jobInfo.FailureReason.ServerException.Exception;

            if (MountabilityCheckJob != null)
            {
                _logger.ErrorException(exception, "Mountability task '{0}' failed", MountabilityCheckJob.Id);
            }
            else
            {
                _logger.ErrorException(exception, "Mountability task failed");
            }

            // LastError is set before the status and the queue call, because the queue turns
            // Failed into Cancelled and LastError then remains the only sign of the failure.
            LastError = exception;
            Status = MountabilityCheckQueueEntryStatus.Failed;
            _queue.MountabilityQueueEntryCompleted(this);
        }

    }
}
