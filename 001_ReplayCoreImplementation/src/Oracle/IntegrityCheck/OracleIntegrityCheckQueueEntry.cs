/*
 * Tracks one Oracle integrity check request from Enqueued through Running to Completed, Cancelled
 * or Failed. StartOracleIntegrityCheck pushes the request to the background job service and
 * registers a handler per outcome on the returned job. Every terminal path sets Status and raises
 * Completed, which is how the owning queue learns to drop the entry. UpdateRequest can swap the
 * request only before a job exists.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Oracle.IntegrityCheck
{
	public class OracleIntegrityCheckQueueEntry : IOracleIntegrityCheckQueueEntry
	{
		public OracleIntegrityCheckQueueEntry(OracleIntegrityCheckJobRequest oracleIntegrityCheckJobRequest, IBackgroundJobService backgroundJobService)
		{
			_oracleIntegrityCheckJobRequest = oracleIntegrityCheckJobRequest;
			_backgroundJobService = backgroundJobService;
			Id = Guid.NewGuid();
			Status = OracleIntegrityCheckQueueEntryStatus.Enqueued;
		}

		public event EventHandler Completed;

		public Guid AgentId
		{
			// Single throws unless the request names exactly one agent, so zero or several
			// AgentIds make this property throw.
			get { return _oracleIntegrityCheckJobRequest.AgentIds.Single(); }
		}

		public string RecoveryPointId { get { return _oracleIntegrityCheckJobRequest.RecoveryPointId; } }

		public IOracleIntegrityCheckJob OracleIntegrityCheckJob { get; private set; }

		public Guid Id { get; private set; }

		public OracleIntegrityCheckQueueEntryStatus Status { get; set; }

		public Exception LastError { get; private set; }

		public void Cancel()
		{
			_logger.Info("Canceling Oracle integrity check on recovery point Id {1} job ID '{0}'",
				OracleIntegrityCheckJob == null ? "<null>" : OracleIntegrityCheckJob.Id.ToString(), RecoveryPointId);

			// A repeated Cancel stops here after logging, so Completed is not raised a second time
			// from this path.
			if (Status == OracleIntegrityCheckQueueEntryStatus.Cancelled)
				return;

			if (OracleIntegrityCheckJob != null)
			{
				OracleIntegrityCheckJob.Cancel();
				// An AggregateException from Wait is logged at debug level and swallowed so Cancel
				// still reaches the final status assignment.
				try
				{
					OracleIntegrityCheckJob.Wait();
				}
				catch (AggregateException aggregateException)
				{
					_logger.DebugException(
						aggregateException,
						"Task for Oracle Integrity check '{0}' threw an exception while cancelling. That's to be expected",
						OracleIntegrityCheckJob.Id);
				}
			}
			else
			{
				// With no job there is no registered handler to report the outcome, so the entry
				// raises Completed itself; with a job, the Cancelled handler does that.
				Status = OracleIntegrityCheckQueueEntryStatus.Cancelled;
				RaiseCompletedEvent();
			}

			Status = OracleIntegrityCheckQueueEntryStatus.Cancelled;
		}

		[SuppressMessage(
			"Microsoft.Design",
			"CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "Any exception thrown here should fail the transfer")]
		public void StartOracleIntegrityCheck()
		{
			// A finished job does not block a restart; only an existing job that is not IsDone
			// does.
			if (OracleIntegrityCheckJob != null && !OracleIntegrityCheckJob.IsDone)
				throw new InvalidOperationException(SafeFormatter.Format(OracleLocalization.Culture,
					OracleLocalization.AttemptingToStartOracleIntegrityCheckTaskWhileItIsAlreadyOutstanding,
					OracleIntegrityCheckJob.Id));

			// Set before the push so ProcessQueue already counts this entry as running.
			Status = OracleIntegrityCheckQueueEntryStatus.Running;

			try
			{
				// Any failure here, including a failed cast of the returned job, ends the entry as
				// Failed with LastError set, and Completed lets the queue remove it.
				OracleIntegrityCheckJob = (IOracleIntegrityCheckJob)_backgroundJobService.PushJobToStart(_oracleIntegrityCheckJobRequest);
			}
			catch (Exception ex)
			{
				_logger.ErrorException(ex, "Oracle integrity task failed to start");
				LastError = ex;
				Status = OracleIntegrityCheckQueueEntryStatus.Failed;
				RaiseCompletedEvent();
				return;
			}
			// JobStatusFlags pick the handler: Completed runs OnJobSucceeded, Cancelled runs
			// OnJobCancelled and Faulted runs OnJobFailed.
			OracleIntegrityCheckJob.ContinueWith(OnJobSucceeded, JobStatusFlags.Completed, true)
				.ContinueWith(OnJobCancelled, JobStatusFlags.Cancelled, true)
				.ContinueWith(OnJobFailed, JobStatusFlags.Faulted, true);
		}

		public void UpdateRequest(OracleIntegrityCheckJobRequest newRequest)
		{
			if (Status != OracleIntegrityCheckQueueEntryStatus.Enqueued)
				throw new InvalidOperationException(SafeFormatter.Format(OracleLocalization.Culture,
					OracleLocalization.CannotUpdateOracleIntegrityCheckRequest));
			if (OracleIntegrityCheckJob != null)
				throw new InvalidOperationException(SafeFormatter.Format(OracleLocalization.Culture,
					OracleLocalization.CannotUpdateOracleIntegrityCheckRequest));

			_oracleIntegrityCheckJobRequest = newRequest;
		}

		private void OnJobCancelled()
		{
			_logger.Info("Oracle integrity check task '{0}' was cancelled", OracleIntegrityCheckJob.Id);
			Status = OracleIntegrityCheckQueueEntryStatus.Cancelled;
			RaiseCompletedEvent();
		}

		private void OnJobSucceeded()
		{
			_logger.Info("Oracle integrity check task '{0}' completed successfully", OracleIntegrityCheckJob.Id);
			Status = OracleIntegrityCheckQueueEntryStatus.Completed;

			RaiseCompletedEvent();
		}

		private void OnJobFailed(BackgroundJobInfo jobInfo)
		{
			Exception failureException = jobInfo.FailureReason.ServerException.Exception;

			if (OracleIntegrityCheckJob != null)
			{
				_logger.ErrorException(failureException, "Oracle integrity task '{0}' failed", OracleIntegrityCheckJob.Id);
			}
			else
			{
				_logger.ErrorException(failureException, "Oracle integrity task failed");
			}

			LastError = failureException;
			Status = OracleIntegrityCheckQueueEntryStatus.Failed;

			RaiseCompletedEvent();
		}

		private void RaiseCompletedEvent()
		{
			// Copying the delegate first keeps a handler removed on another thread between the
			// check and the call from causing a NullReferenceException.
			EventHandler handler = Completed;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		private readonly IBackgroundJobService _backgroundJobService;
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private OracleIntegrityCheckJobRequest _oracleIntegrityCheckJobRequest;
	}
}
