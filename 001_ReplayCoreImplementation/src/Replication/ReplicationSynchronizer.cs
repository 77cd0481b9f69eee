/*
 * Builds a replication plan for one agent by comparing the master's volume images with a summary
 * of the slave's replicated images. Seed drives are synchronized first and the latest one is
 * looked up. Both image sets are then limited by that seed drive before the plan's three lists are
 * computed: images to transfer, slave ids to delete and metadata to update. Images on the two
 * sides are matched by ids converted with ConvertTo54XFormat, so differently formatted ids of one
 * image compare equal.
 */
namespace Replay.Core.Implementation.Replication
{
	#region Usings

	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Threading;

	using Replay.Core.Contracts.RecoveryPoints;
	using Replay.Core.Contracts.Replication;
	using Replay.Core.Contracts.Replication.SeedDrive;
	using Replay.Core.Implementation.RecoveryPoints;

	#endregion

	public class ReplicationSynchronizer : BaseReplicationSynchronizer
	{
		public ReplicationSynchronizer(ISeedDriveService seedDriveService) : base(seedDriveService)
		{
		}
		#region Public Methods and Operators

		public override ReplicationSynchronizationPlan BuildSynchronizationPlan(
			Guid agentId,
			Guid slaveCoreId,
			IEnumerable<IVolumeImage> masterVolumeImages,
			IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo,
			IEnumerable<string> forcedVolumeImageIds,
			bool forceFixOrphans,
			CancellationToken cancellationToken)
		{
			LogVolumeImages(masterVolumeImages, slaveVolumeImagesInfo);

			var plan = new ReplicationSynchronizationPlan();

			SeedDriveService.SyncSeedDrives(agentId, slaveCoreId);
			var agentLatestSeedDrive = SeedDriveService.GetAgentLatestSeedDriveInfo(agentId, slaveCoreId);

			var remoteImagesSummary = GetSeedDriveConstrainedSlaveImages(agentLatestSeedDrive, slaveVolumeImagesInfo);
			var localVolumeImages = GetSeedDriveConstrainedMasterImages(agentLatestSeedDrive, masterVolumeImages);

			// These checks between phases make a cancel throw OperationCanceledException, so no
			// partially filled plan is returned.
			cancellationToken.ThrowIfCancellationRequested();

			plan.VolumeImagesToTransfer = GetVolumeImagesToTransfer(localVolumeImages, remoteImagesSummary, agentId);

			cancellationToken.ThrowIfCancellationRequested();

			plan.VolumeImagesToDelete = GetVolumeImagesToDelete(localVolumeImages, remoteImagesSummary, agentId);

			cancellationToken.ThrowIfCancellationRequested();

			plan.VolumeImagesToUpdateMetadata = GetMetadataToUpdate(localVolumeImages, remoteImagesSummary, agentId);

			return plan;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns master images with no slave counterpart under converted ids. For example, master
		/// A, B, C and slave B, C give A. Except also drops duplicate master entries.
		/// </summary>
		private static IEnumerable<IVolumeImage> GetVolumeImagesToTransfer(
			IEnumerable<IVolumeImage> masterVolumeImages,
			IEnumerable<SummaryReplicatedVolumeImageInfo> remoteImagesSummary,
			Guid agentId)
		{
			return new Collection<IVolumeImage>(
				masterVolumeImages.Except(
					masterVolumeImages.Join(
						remoteImagesSummary,
						m => VolumeImageIdGenerator.ConvertTo54XFormat(m.Id, agentId),
						r => VolumeImageIdGenerator.ConvertTo54XFormat(r.Id, agentId),
						(m, r) => m)).ToList());
		}

		/// <summary>
		/// Returns slave ids with no master counterpart. For example, slave B, D and master B give
		/// D. The raw slave ids are kept on both sides of Except, so the comparison stays
		/// consistent and the ids returned are the ones the slave holds.
		/// </summary>
		private static IEnumerable<string> GetVolumeImagesToDelete(
			IEnumerable<IVolumeImage> masterVolumeImages,
			IEnumerable<SummaryReplicatedVolumeImageInfo> remoteImagesSummary,
			Guid agentId)
		{
			var joined = remoteImagesSummary.Join(
				masterVolumeImages,
				r => VolumeImageIdGenerator.ConvertTo54XFormat(r.Id, agentId),
				m => VolumeImageIdGenerator.ConvertTo54XFormat(m.Id, agentId),
				(r, m) => r.Id);

			return remoteImagesSummary.Select(x => x.Id).Except(joined).ToList();
		}

		#endregion
	}
}
