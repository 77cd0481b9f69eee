/*
 * Tracks one checksum check request for a recovery point through its life. An entry starts Queued,
 * and StartChecksumCheck pushes the request to the background job service and moves the entry to
 * Processing. Continuations on the job then set Completed, Cancelled or Failed. Each of these ends
 * raises Completed, and so does a start that throws or a cancel made before the job exists. The
 * request can be swapped with UpdateRequest only while nothing has started.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs
{
    /// <summary>
    /// A checksum check of the Exchange databases of one recovery point, waiting in the queue or running.
    /// </summary>
    public class ChecksumCheckQueueEntry : IChecksumCheckQueueEntry
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobService _backgroundJobService;
        /// <summary>
        /// Not readonly because UpdateRequest may replace it while the entry is still queued.
        /// </summary>
        private ChecksumCheckJobRequest _checksumCheckJobRequest;

        public ChecksumCheckQueueEntry(ChecksumCheckJobRequest checksumCheckJobRequest, IBackgroundJobService backgroundJobService)
        {
            _checksumCheckJobRequest = checksumCheckJobRequest;
            _backgroundJobService = backgroundJobService;
            Id = Guid.NewGuid();
            Status = ChecksumCheckQueueEntryStatus.Queued;
        }

        public event EventHandler Completed;

        public Guid Id { get; private set; }

        public Guid AgentId
        {
            // Single throws unless the request names exactly one agent, so a request with zero or
            // several agent ids fails here.
            get { return _checksumCheckJobRequest.AgentIds.Single(); }
        }

        public string RecoveryPointId
        {
            get { return _checksumCheckJobRequest.RecoveryPointId; }
        }

        public IChecksumCheckJob ChecksumCheckJob { get; private set; }

        public ChecksumCheckQueueEntryStatus Status { get; set; }

        public Exception LastError { get; private set; }

        /// <summary>
        /// Cancels the running job and waits for it; an entry that has not started ends at once.
        /// </summary>
        public void Cancel()
        {
            _logger.Info("Canceling checksum check on recovery point Id {0}", RecoveryPointId);
            // A second cancel after the first has finished returns at once.
            if (Status == ChecksumCheckQueueEntryStatus.Cancelled)
            {
                return;
            }

            if (ChecksumCheckJob != null)
            {
                ChecksumCheckJob.Cancel();
                try
                {
                    // Waits until the job has stopped before the status is set; the cancel
                    // continuation registered in StartChecksumCheck reports the end.
                    ChecksumCheckJob.Wait();
                }
                catch (AggregateException exception)
                {
                    _logger.DebugException(exception, "Task for checksum check '{0}' threw an exception while cancelling. That's to be expected", ChecksumCheckJob.Id);
                }
            }
            else
            {
                // With no job yet, nothing else will report an end, so the entry is marked
                // cancelled and Completed is raised here.
                Status = ChecksumCheckQueueEntryStatus.Cancelled;
                RaiseCompletedEvent();
            }

            Status = ChecksumCheckQueueEntryStatus.Cancelled;
        }

        public void StartChecksumCheck()
        {
            // A finished job may be replaced by a new start; only an outstanding one is refused.
            if (ChecksumCheckJob != null && !ChecksumCheckJob.IsDone)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture,
                    ExchangeLocalization.AttemptingToStartChecksumCheckTaskWhileItIsAlreadyOutstanding, ChecksumCheckJob.Id));
            }

            // Processing is set before the push, so a failure to start moves the entry from
            // Processing to Failed.
            Status = ChecksumCheckQueueEntryStatus.Processing;
            try
            {
                ChecksumCheckJob = (IChecksumCheckJob)_backgroundJobService.PushJobToStart(_checksumCheckJobRequest);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Checksum check task failed to start");
                LastError = ex;
                Status = ChecksumCheckQueueEntryStatus.Failed;
                RaiseCompletedEvent();
                return;
            }
            // Each continuation handles one end state of the job: success, cancellation or fault.
            ChecksumCheckJob.ContinueWith(OnJobSucceeded, JobStatusFlags.Completed, true)
                .ContinueWith(OnJobCancelled, JobStatusFlags.Cancelled, true)
                .ContinueWith(OnJobFailed, JobStatusFlags.Faulted, true);
        }

        public void UpdateRequest(ChecksumCheckJobRequest newRequest)
        {
            // Once the job has started, or the entry is no longer Queued, the job already holds
            // the old request, so a change is refused.
            if (Status != ChecksumCheckQueueEntryStatus.Queued || ChecksumCheckJob != null)
            {
                throw new InvalidOperationException(ExchangeLocalization.CannotUpdateChecksumCheckRequest);
            }

            _checksumCheckJobRequest = newRequest;
        }

        private void OnJobSucceeded()
        {
            _logger.Info("Checksum check task '{0}' completed successfully", ChecksumCheckJob.Id);
            Status = ChecksumCheckQueueEntryStatus.Completed;
            RaiseCompletedEvent();
        }

        private void OnJobCancelled()
        {
            _logger.Info("Checksum check task '{0}' was cancelled", ChecksumCheckJob.Id);
            Status = ChecksumCheckQueueEntryStatus.Cancelled;
            RaiseCompletedEvent();
        }

        private void OnJobFailed(BackgroundJobInfo jobInfo)
        {
            // The failure is kept in LastError so callers of the queue can read why the entry
            // failed.
            var exception = jobInfo.FailureReason.ServerException.Exception;
            _logger.ErrorException(exception, "Checksum check task '{0}' failed", ChecksumCheckJob.Id);
            LastError = exception;
            Status = ChecksumCheckQueueEntryStatus.Failed;
            RaiseCompletedEvent();
        }

        private void RaiseCompletedEvent()
        {
            // Copying the handler first means a subscriber that unsubscribes between the null
            // check and the call cannot cause a null invoke.
            var handler = Completed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
