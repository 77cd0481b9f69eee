using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.SeedDrive;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Invoke to prepare replication plan for proper functioning of replication of Data to/from bundle only.
    /// </summary>
    public class ReplicationDataSynchronizer : BaseReplicationSynchronizer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicationDataSynchronizer"/> class.
        /// </summary>
        /// <param name="seedDriveService">Seed-drive service implementation.</param>
        public ReplicationDataSynchronizer(ISeedDriveService seedDriveService) : base(seedDriveService) {}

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
        public override ReplicationSynchronizationPlan BuildSynchronizationPlan(Guid agentId, Guid slaveCoreId, IEnumerable<IVolumeImage> masterVolumeImages, IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo,
                                                                                IEnumerable<string> forcedVolumeImageIds = null, bool forceFixOrphans = false, CancellationToken cancellationToken = default)
        {
            LogVolumeImages(masterVolumeImages, slaveVolumeImagesInfo);

            var replicationSynchronizationPlan = new ReplicationSynchronizationPlan();

            // Only images whose Id also appears on the slave side are resent, so images the slave
            // lacks are never added by this plan, and an empty slave list yields an empty plan.
            var volumeImagesToResync = GetVolumeImagesForResync(masterVolumeImages, slaveVolumeImagesInfo);

            cancellationToken.ThrowIfCancellationRequested();

            // The resync set is materialized once and reused for metadata, so both lists hold the
            // same images.
            replicationSynchronizationPlan.VolumeImagesToTransfer = volumeImagesToResync.ToList();

            // Metadata updates are computed only for images being resent, which keeps transfer and
            // metadata lists aligned.
            replicationSynchronizationPlan.VolumeImagesToUpdateMetadata = GetMetadataToUpdate(volumeImagesToResync, slaveVolumeImagesInfo, agentId);

            return replicationSynchronizationPlan;
        }

        private static IEnumerable<IVolumeImage> GetVolumeImagesForResync(IEnumerable<IVolumeImage> masterVolumeImages, IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo)
        {
            // This projection is lazy and is re-enumerated for every master image in the Contains
            // check below, so a slave list of n entries costs up to n comparisons per master
            // image.
            var slaveImagesIds = slaveVolumeImagesInfo.Select(x => x.Id);

            // ToList fixes the result here, so later enumerations do not repeat the filtering
            // against the slave Ids.
            return masterVolumeImages.Where(x => slaveImagesIds.Contains(x.Id)).ToList();
        }
    }
}
