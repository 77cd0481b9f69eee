/*
 * Tracks one Oracle log truncation request from queueing to a final outcome. The entry holds the
 * request until StartOracleLogTruncation pushes it to the background job service, then follows the
 * returned job and maps its result onto Status and LastError. Each of these paths sets a final
 * Status and raises Completed: a push that fails, a cancel before any job exists, and the success,
 * cancel and failure continuations on the started job.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Oracle.LogTruncation;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Oracle.LogTruncation
{
    /// <summary>
    /// Entry of an Oracle log truncation queue.
    /// </summary>
    public class OracleLogTruncationQueueEntry : IOracleLogTruncationQueueEntry
    {        
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IBackgroundJobService _backgroundJobService;
        /// <summary>
        /// Not readonly because UpdateRequest may replace it while the entry is still queued;
        /// StartOracleLogTruncation pushes whichever request is current at that moment.
        /// </summary>
        private OracleLogTruncationJobRequest _oracleLogTruncationJobRequest;

        /// <summary>
        /// Creates an instance of OracleLogTruncationQueueEntry.
        /// </summary>
        /// <param name="oracleLogTruncationJobRequest">The Oracle log truncation request.</param>
        /// <param name="backgroundJobService">The background job service.</param>
        public OracleLogTruncationQueueEntry(OracleLogTruncationJobRequest oracleLogTruncationJobRequest, IBackgroundJobService backgroundJobService)
        {
            this._oracleLogTruncationJobRequest = oracleLogTruncationJobRequest;
            this._backgroundJobService = backgroundJobService;
            Id = Guid.NewGuid();
            Status = OracleLogTruncationQueueEntryStatus.Queued;
        }

        /// <summary>
        /// Event that is raised when the Oracle log truncation has completed.
        /// </summary>
        public event EventHandler Completed;    

        /// <summary>
        /// Gets the agent ID.
        /// </summary>
        public Guid AgentId
        {
            get
            {
                // Single throws InvalidOperationException when the request holds zero or several
                // agent IDs, so an entry assumes a request for exactly one agent.
                return _oracleLogTruncationJobRequest.AgentIds.Single();
            }
        }

        /// <summary>
        /// Gets the Oracle log truncation job.
        /// </summary>
        public IOracleLogTruncationJob OracleLogTruncationJob { get; private set; }

        /// <summary>
        /// Gets the Oracle log truncation queue entry Id.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets or Sets the queue entry's status.
        /// </summary>
        public OracleLogTruncationQueueEntryStatus Status { get; set; }

        /// <summary>
        /// Get the last error of the entry.
        /// </summary>
        public Exception LastError { get; private set; }

        /// <summary>
        /// Cancel the log truncation queue entry.
        /// </summary>
        public void Cancel()
        {
            _logger.Info("Canceling Oracle log truncation on agent Id {1} job ID '{0}'", OracleLogTruncationJob == null ? "<null>" : OracleLogTruncationJob.Id.ToString(), AgentId);
            // Repeated calls return here once the entry is Canceled, so this method does not raise
            // Completed twice.
            if (Status == OracleLogTruncationQueueEntryStatus.Canceled)
            {
                return;
            }

            if (OracleLogTruncationJob != null)
            {
                // With a job present, cancellation is requested and awaited; this branch does not
                // raise Completed itself, leaving that to the continuation registered for
                // JobStatusFlags.Canceled in StartOracleLogTruncation.
                OracleLogTruncationJob.Cancel();
                try
                {
                    OracleLogTruncationJob.Wait();
                }
                catch (AggregateException ae)
                {
                    // An AggregateException from Wait is logged at debug level and swallowed, so
                    // Cancel does not throw for a job that ends this way.
                    _logger.DebugException(ae, "Task for Oracle log truncation '{0}' threw an exception while cancelling. That's to be expected", OracleLogTruncationJob.Id);
                }
            }
            else
            {
                // No job exists yet, so no continuation can fire; the entry marks itself Canceled
                // and raises Completed directly.
                Status = OracleLogTruncationQueueEntryStatus.Canceled;
                RaiseCompletedEvent();
            }
            Status = OracleLogTruncationQueueEntryStatus.Canceled;
        }

        /// <summary>
        /// Starting a log truncation queue entry.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception thrown here should fail the transfer")]
        public void StartOracleLogTruncation()        
        {
            // A new job may be started only when none exists or the previous one is done; a
            // finished job is replaced by the new one.
            if (OracleLogTruncationJob != null && OracleLogTruncationJob.IsDone == false)
            {
                throw new InvalidOperationException(SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.AttemptingToStartOracleLogTruncationTaskWhileItIsAlreadyOutstanding, OracleLogTruncationJob.Id));
            }

            // Status becomes InProgress before the push, so a push that throws moves it straight
            // from InProgress to Failed.
            Status = OracleLogTruncationQueueEntryStatus.InProgress;

            try
            {
                // A returned job that is not an IOracleLogTruncationJob throws
                // InvalidCastException, which the catch below handles as a start failure.
                OracleLogTruncationJob = (IOracleLogTruncationJob)_backgroundJobService.PushJobToStart(_oracleLogTruncationJobRequest);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Oracle log truncation task failed to start");
                // No continuations are attached on this path, so the entry records the error and
                // raises Completed itself before returning.
                LastError = ex;
                Status = OracleLogTruncationQueueEntryStatus.Failed;
                RaiseCompletedEvent();
                return;
            }
            // Each handler is registered with its own status flag: Success goes to OnJobSucceeded,
            // Canceled to OnJobCancelled and Failed to OnJobFailed, and each handler sets the
            // final Status and raises Completed.
            OracleLogTruncationJob.ContinueWith(OnJobSucceeded, JobStatusFlags.Success, true)
                    .ContinueWith(OnJobCancelled, JobStatusFlags.Canceled, true)
                    .ContinueWith(OnJobFailed, JobStatusFlags.Failed, true);
        }

        /// <summary>
        /// Updates the Oracle log truncation queue entry request.
        /// </summary>
        /// <param name="newRequest">The new Oracle log truncation job request.</param>
        public void UpdateRequest(OracleLogTruncationJobRequest newRequest)
        {
            // Once a job exists or the status has left Queued, the request has already been
            // pushed, so replacing it is refused.
            if (Status != OracleLogTruncationQueueEntryStatus.Queued || OracleLogTruncationJob != null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.CannotUpdateOracleLogTruncationRequest));
            }

            this._oracleLogTruncationJobRequest = newRequest;
        }

        private void OnJobCancelled()
        {
            _logger.Info("Oracle log truncation task '{0}' was cancelled", OracleLogTruncationJob.Id);
            Status = OracleLogTruncationQueueEntryStatus.Canceled;
            RaiseCompletedEvent();
        }
        private void OnJobSucceeded()
        {
            _logger.Info("Oracle log truncation task '{0}' completed successfully", OracleLogTruncationJob.Id);
            Status = OracleLogTruncationQueueEntryStatus.Succeeded;
            RaiseCompletedEvent();
        }

        private void OnJobFailed(BackgroundJobInfo jobInfo)
        {
            // The failure exception comes from the job info passed to the continuation, not from
            // the job object.
            var exception = jobInfo.FailureReason.ServerException.Exception;

            if (OracleLogTruncationJob != null)
            {
                _logger.ErrorException(exception, "Oracle log truncation '{0}' failed", OracleLogTruncationJob.Id);
            }
            else
            {
                _logger.ErrorException(exception, "Oracle log truncation task failed");
            }

            LastError = exception;

            Status = OracleLogTruncationQueueEntryStatus.Failed;
            RaiseCompletedEvent();
        }

        private void RaiseCompletedEvent()
        {
            // Copying the delegate to a local first means a handler that unsubscribes between the
            // null check and the call cannot cause a NullReferenceException.
            var handler = Completed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
