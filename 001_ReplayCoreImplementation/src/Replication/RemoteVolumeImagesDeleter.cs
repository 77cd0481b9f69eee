/*
 * Runs the deletion of selected volume images for one agent as a background task and reports its
 * progress and outcome through Status. Each call to StartRemoteVolumeImagesDeletion replaces the
 * cancellation source and the status object. It then queues a task that looks up the agent's
 * recovery points, keeps the images whose ids were requested, locks them for delete and waits for
 * the delete to finish. Cancel signals the source from the most recent start, so a start must come
 * first.
 */
namespace Replay.Core.Implementation.Replication
{
	#region Usings

	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	using Replay.Common.Contracts;
	using Replay.Core.Contracts.BackgroundJobs;
	using Replay.Core.Contracts.RecoveryPoints;
	using Replay.Core.Contracts.Replication;
	using Replay.Logging;

	using WCFClientBase;

	#endregion

	[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Deleter", Justification = "It's correct word")]
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Not worried about CancellationTokenSource leaking")]
	public class RemoteVolumeImagesDeleter : IRemoteVolumeImagesDeleter
	{
		#region Fields

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IRecoveryPointsService _recoveryPointsService;

		private readonly IRecoveryPointsProvider _recoveryPointsProvider;

		/// <summary>
		/// Written by the worker task (Progress, TotalWork, Status, FailureReason) while callers
		/// read it through Status.
		/// </summary>
		private BackgroundJobInfo _status;

		private CancellationTokenSource _cancellationTokenSource;

		#endregion

		#region Constructors and Destructors

		public RemoteVolumeImagesDeleter(
			IRecoveryPointsService recoveryPointsService,
			IRecoveryPointsProvider recoveryPointsProvider)
		{
			_recoveryPointsService = recoveryPointsService;
			_recoveryPointsProvider = recoveryPointsProvider;
		}

		#endregion

		#region Public Properties

		public BackgroundJobInfo Status => _status;

		#endregion

		#region Public Methods and Operators

		public Task StartRemoteVolumeImagesDeletion(
			Guid agentId,
			IEnumerable<string> volumeImageIdsToDelete)
		{
			_logger.Debug("Starting remote volume images deletion on agent with id '{0}'", agentId);

			_cancellationTokenSource = new CancellationTokenSource();
			// Status is Running before the task is queued, so a reader polling right after the
			// call already sees a running job.
			_status = new BackgroundJobInfo
			          {
				          WorkUnit = JobProgressUnit.Bytes.Name,
				          Status = Replay.Reporting.Contracts.JobStatus.Running,
				          Phase = ReplicationLocalization.DeletingVolumeImagesPhase
			          };

			// The token goes both into the delegate and to StartNew, so a cancel can take effect
			// before the task starts as well as during the delete.
			return Task.Factory.StartNew(
				() => DoVolumeImagesDeletionInternal(agentId, volumeImageIdsToDelete, _cancellationTokenSource.Token),
				_cancellationTokenSource.Token);
		}

		public void Cancel()
		{
			_cancellationTokenSource.Cancel();
		}

		#endregion

		#region Methods

		[SuppressMessage(
			"Microsoft.Design",
			"CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "Need to catch Exception here")]
		private void DoVolumeImagesDeletionInternal(
			Guid agentId,
			IEnumerable<string> volumeImageIdsToDelete,
			CancellationToken cancellationToken)
		{
			try
			{
				var recoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(agentId, false, false);

				// Collects volume images from all recovery points and keeps those whose Id appears
				// in the requested list. Requested ids with no match are skipped, and an empty
				// list yields an empty array.
				var volumeImagesToDelete = recoveryPoints.Values.SelectMany(x => x.VolumeImages)
					.Where(y => volumeImageIdsToDelete.Contains(y.Id)).ToArray();

				// The lock lasts for the whole delete and is released by Dispose when the block
				// exits, including when an exception is thrown.
				using (var deleter = _recoveryPointsService.LockForDelete(volumeImagesToDelete))
				{
					// Wait blocks this worker until the delete ends. A failure or cancellation
					// inside it comes out wrapped in an AggregateException, which is why the
					// general catch checks InnerException.
					deleter.StartDelete(
						cancellationToken,
						(workDone, workToDo) =>
						{
							// The progress callback overwrites both values on each report, so
							// Status shows the latest workDone out of workToDo.
							_status.Progress = workDone;
							_status.TotalWork = workToDo;
						},
						false).Wait();
				}

				_status.Status = Replay.Reporting.Contracts.JobStatus.Finished;

				_logger.Debug(
					"Remote volume images deletion for agent with id '{0}': remote volume images deletion finished successfully",
					agentId);
			}
			catch (OperationCanceledException ex)
			{
				SetCancelledStatus(ex, agentId);
			}
			catch (Exception ex)
			{
				// A wrapped cancellation, such as an AggregateException from Wait whose inner
				// exception is an OperationCanceledException, is reported as Cancelled rather than
				// Failed.
				if (ex.InnerException != null && ex.InnerException is OperationCanceledException)
				{
					SetCancelledStatus(ex, agentId);
				}
				else
				{
					_logger.ErrorException(
						ex,
						"Failed to perform remote volume images deletion on agent with id {0}",
						agentId);

					_status.Status = Replay.Reporting.Contracts.JobStatus.Failed;
					_status.FailureReason = new ServerError(ex);
				}
			}
		}

		/// <summary>
		/// A cancelled job still stores the exception in FailureReason, alongside the Cancelled
		/// status.
		/// </summary>
		private void SetCancelledStatus(Exception ex, Guid agentId)
		{
			_status.Status = Replay.Reporting.Contracts.JobStatus.Cancelled;
			_status.FailureReason = new ServerError(ex);

			_logger.Debug(
				"Remote volume images deletion for agent with id '{0}': remote volume images deletion was cancelled by user",
				agentId);
		}

		#endregion
	}
}
