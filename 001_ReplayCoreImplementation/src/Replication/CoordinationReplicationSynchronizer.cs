using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.SeedDrive;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Invoke to prepare replication plan for proper functioning of replication of Data and CDP to/from bundle.
    /// </summary>
    public class CoordinationReplicationSynchronizer : BaseReplicationSynchronizer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CoordinationReplicationSynchronizer"/> class.
        /// </summary>
        /// <param name="seedDriveService">Seed-drive service implementation.</param>
        public CoordinationReplicationSynchronizer(ISeedDriveService seedDriveService) : base(seedDriveService) {}

        /// <summary>
        /// Prepares replication plan for the agent and the destination.
        /// </summary>
        /// <param name="agentId">Agent Id.</param>
        /// <param name="slaveCoreId">Slave-core Id.</param>
        /// <param name="masterVolumeImages">Collection of metadata representing volume images from the master side.</param>
        /// <param name="slaveVolumeImagesInfo">Collection of metadata representing volume images from the slave side.</param>
        /// <param name="forcedVolumeImageIds">Identifiers of volume images which should be forcibly replicated.</param>
        /// <param name="forceFixOrphans">Whether currently detected orphan volume images should be forcibly deleted.</param>
        /// <param name="cancellationToken">Operation cancellation token.</param>
        /// <returns>Replication plan.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Appeared after migration to latest CA")]
        public override ReplicationSynchronizationPlan BuildSynchronizationPlan(Guid agentId, Guid slaveCoreId, IEnumerable<IVolumeImage> masterVolumeImages, IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo,
                                                                                IEnumerable<string> forcedVolumeImageIds = null, bool forceFixOrphans = false, CancellationToken cancellationToken = default)
        {
            LogVolumeImages(masterVolumeImages, slaveVolumeImagesInfo);

            // A non-empty slave set whose hashes are all zero cannot be compared by hash, so
            // coordination is refused; an empty slave set passes and leads to a full transfer.
            if (slaveVolumeImagesInfo.Any() && slaveVolumeImagesInfo.All(info => info.VolumeImageHash == 0))
            {
                throw new InvalidOperationException(ReplicationLocalization.CoordinationReplicationIsNotSupported);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Seed drives are synced before the latest seed-drive info is read, so the range used
            // below reflects the synced state.
            SeedDriveService.SyncSeedDrives(agentId, slaveCoreId);
            var agentSeedDriveInfo        = SeedDriveService.GetAgentLatestSeedDriveInfo(agentId, slaveCoreId);
            // Both sides are limited to the same seed-drive range, so images outside it are
            // neither deleted nor transferred.
            var constrainedSlaveImagesInfo = GetSeedDriveConstrainedSlaveImages(agentSeedDriveInfo, slaveVolumeImagesInfo).ToList();
            var constrainedMasterImages    = GetSeedDriveConstrainedMasterImages(agentSeedDriveInfo, masterVolumeImages).ToList();
            
            cancellationToken.ThrowIfCancellationRequested();

            // A slave image is deleted when the master lacks its Id or the hashes differ; for
            // example, slave hash 5 against master hash 7 marks that Id for deletion.
            var coordinatedVolumeIdsToBeDeleted = constrainedSlaveImagesInfo
                                           .Select(slaveVolume => new { slaveVolume, masterVolume = constrainedMasterImages.FirstOrDefault(image => image.Id == slaveVolume.Id) })
                                           .Where(a => a.masterVolume == null || a.masterVolume.GetVolumeImageHash() != a.slaveVolume.VolumeImageHash)
                                           .Select(a => a.slaveVolume.Id)
                                           .ToArray();

            cancellationToken.ThrowIfCancellationRequested();

            // Transfer Ids are master images missing on the slave plus every deleted Id; Union
            // removes duplicates, and deleted Ids with no master image drop out in the join below,
            // so they are only deleted, never resent.
            var coordinatedVolumeIdsToBeTransferred = constrainedMasterImages
                                              .Where(masterImage => !constrainedSlaveImagesInfo.Exists(slaveImageId => masterImage.Id == slaveImageId.Id))
                                              .Select(masterImage => masterImage.Id)
                                              .Union(coordinatedVolumeIdsToBeDeleted);

            cancellationToken.ThrowIfCancellationRequested();

            // The join maps Ids back to master images; this is the first point where the lazy
            // Union above is enumerated.
            var coordinatedVolumeImagesToBeTransferred = constrainedMasterImages
                                                 .Join(coordinatedVolumeIdsToBeTransferred, image => image.Id, volumeImagesToTransferId => volumeImagesToTransferId, (image, volumeImagesToTransferId) => image)
                                                 .ToArray();

            cancellationToken.ThrowIfCancellationRequested();

            return new ReplicationSynchronizationPlan
                   {
                       VolumeImagesToDelete = coordinatedVolumeIdsToBeDeleted,
                       VolumeImagesToTransfer = coordinatedVolumeImagesToBeTransferred
                   };
        }
    }
}
