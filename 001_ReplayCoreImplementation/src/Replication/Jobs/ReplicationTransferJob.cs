/*
 * Runs a cancelable background job that sends selected volume images of one agent's recovery
 * points to a slave core and reports progress in bytes. DoJob collects the images, tells the
 * remote agent that a transfer is starting, and then blocks on a replicator task. While that task
 * runs, the replicator's progress callback and commit events update Progress, Rate,
 * TransmittedData and Phase.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Replication.Jobs
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's ok.")]
	[BackgroundJobStaticInfo(BackgroundJobType.ReplicationTransfer, IsCancelable = true, JobProgressUnitName = "bytes")]
	public class ReplicationTransferJob : ChildReplicationJob, IReplicationTransferJob
	{
		/// <summary>
		/// Holds the phase shown before a commit began, so it can be restored when that commit
		/// finishes.
		/// </summary>
		private string _previousPhase;

		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Reviewed, and determined to be OK")]
		public ReplicationTransferJob(ReplicationTransferJobRequest request)
			: base(request)
		{
			TransmittedData = 0;
			Summary = ReplicationLocalization.Transferring;
			// The rate is assigned from the replicator's reported value in ProgressCallback.
			AutoRateCalculation = false;
		}

		public new ReplicationTransferJobRequest Request => (ReplicationTransferJobRequest)base.Request;

		[ExternalDependency]
		public IVolumeImagesReplicatorFactory VolumeImagesReplicatorFactory { get; set; }
		[ExternalDependency]
		public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

		public ulong TransmittedData { get; private set; }

		protected override Action JobActionInternal => DoJob;

		/// <summary>
		/// Gives the average over elapsed time: 8,000 bytes after 4 seconds gives 2,000. Before any
		/// time has elapsed it yields 0 instead of dividing by zero.
		/// </summary>
		protected override double FinalRate => RateCalculator.ElapsedTime.TotalSeconds > 0 ? TransmittedData / RateCalculator.ElapsedTime.TotalSeconds : 0;

		private void DoJob()
		{
			Phase = ReplicationLocalization.ReplicatingVolumeImages;

			var slave = RemoteCoresProvider.AllSlaveCores[Request.SlaveCoreId];

			// Only the first agent id is used, and First() throws InvalidOperationException if
			// AgentIds is empty.
			var agent = GetAgent(Request.SlaveCoreId, Request.AgentIds.First());

			// Flattens every volume image of the agent's recovery points and keeps those whose Id
			// appears in VolumeImagesToTransfer. Requested ids with no matching image are dropped
			// without error.
			IVolumeImage[] volumeImages = RecoveryPointsProvider.QueryRecoveryPoints(Request.AgentIds.First(), false, false)
				.Values
				.SelectMany(rp => rp.VolumeImages)
				.Where(x => Request.VolumeImagesToTransfer.Any(id => id == x.Id))
				.ToArray();

			Logger.Debug("Replication transfer job '{0}' for the remote slave core '{1}' ({2}) for the remote replicated agent '{3}' ({4}) has been started.", Id, slave.DisplayName, slave.Id, agent.DisplayName, agent.Id);
			Logger.Debug("List of volumes for replication: {0}", string.Join("\n", volumeImages.Select(volume => volume.DisplayName)));

			// The agent is told the transfer has started before the replicator is created and run.
			agent.StartVolumeImagesTransfer(Id);
			var request = new VolumeImageReplicatorRequest
			{
				JobId = Id,
				MaxTransferSpeed = Request.MaxTransferSpeed,
				NumberParallelPipelines = Request.NumberParallelPipelines,
				RemoteReplicatedSlaveAgent = agent,
				SessionTimeout = Request.SessionTimeout,
				VolumeImages = volumeImages,
				ReplicationMode = Request.ReplicationMode
			};

			IVolumeImagesReplicator volumeReplicator = VolumeImagesReplicatorFactory.Create(request);

			volumeReplicator.CommittingVolumeImageStarted += OnVolumeImageCommittingStarted;
			volumeReplicator.CommittingVolumeImageFinished += OnVolumeImageCommittingFinished;

			// Handlers are removed in finally, so the replicator stops calling into this job after
			// success, failure or cancellation alike.
			try
			{
				Task task = volumeReplicator.StartTransferring(CancellationToken, ProgressCallback);
				// Blocks the job thread until the transfer ends. A fault or cancellation in the
				// task surfaces here as an AggregateException and skips the success log.
				task.Wait();
			}
			finally
			{
				volumeReplicator.CommittingVolumeImageStarted -= OnVolumeImageCommittingStarted;
				volumeReplicator.CommittingVolumeImageFinished -= OnVolumeImageCommittingFinished;
			}

			Logger.Debug("Replication transfer job '{0}' has finished successfully.", Id);
		}

		private void ProgressCallback(ulong totalDone, ulong missedDone, ulong totalToDo, double rate)
		{
			TotalWork = totalToDo;
			Progress = totalDone;
			Rate = rate;

			RateCalculator.AddObservationPoint(DateTime.UtcNow, totalDone, totalToDo);
			EstimatedTimeRemaining = RateCalculator.TimeRemaining;

			// TransmittedData takes missedDone rather than totalDone, so FinalRate is computed
			// from that figure.
			TransmittedData = missedDone;

			// A reported rate of exactly zero is shown as checking data rather than transferring.
			if (rate == 0)
			{
				Phase = ReplicationLocalization.CheckingData;
			}
			else
			{
				Phase = ReplicationLocalization.Transferring;
			}
		}

		private void OnVolumeImageCommittingStarted(object sender, EventArgs eventArgs)
		{
			_previousPhase = Phase;
			Phase = ReplicationLocalization.CommittingDataToStorage;
		}

		private void OnVolumeImageCommittingFinished(object sender, EventArgs eventArgs)
		{
			Phase = _previousPhase;
		}
	}
}
