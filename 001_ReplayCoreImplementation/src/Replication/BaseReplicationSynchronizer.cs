using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.SeedDrive;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// What every synchronizer shares: the seed drive service, the limit that an outstanding seed
    /// drive puts on the compared images, and the metadata comparison.
    /// </summary>
    public abstract class BaseReplicationSynchronizer : IReplicationSynchronizer
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        protected BaseReplicationSynchronizer(ISeedDriveService seedDriveService)
        {
            SeedDriveService = seedDriveService;
        }

        protected ISeedDriveService SeedDriveService { get; private set; }

        public abstract ReplicationSynchronizationPlan BuildSynchronizationPlan(
            Guid agentId,
            Guid slaveCoreId,
            IEnumerable<IVolumeImage> masterVolumeImages,
            IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo,
            IEnumerable<string> forcedVolumeImageIds = null,
            bool forceFixOrphans = false,
            CancellationToken cancellationToken = default);

        protected static void LogVolumeImages(IEnumerable<IVolumeImage> masterVolumeImages, IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo)
        {
            if (!_logger.IsTraceEnabled)
            {
                return;
            }

            _logger.Trace("Volume images on the source Core: {0}", string.Join(", ", masterVolumeImages.Select(x => x.Id)));
            _logger.Trace("Volume images on the target Core: {0}", string.Join(", ", slaveVolumeImagesInfo.Select(x => x.Id)));
        }

        /// <summary>
        /// While a seed drive is outstanding, the images it carries reach the target on the drive, so
        /// only the images newer than its latest recovery point take part in the comparison.
        /// Without a seed drive every image takes part.
        /// </summary>
        protected static IEnumerable<SummaryReplicatedVolumeImageInfo> GetSeedDriveConstrainedSlaveImages(
            AgentSeedDriveInfo agentLatestSeedDrive,
            IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo)
        {
            if (agentLatestSeedDrive == null)
            {
                return slaveVolumeImagesInfo;
            }

            return slaveVolumeImagesInfo.Where(x => x.UtcCreatedTimestamp > agentLatestSeedDrive.UtcLatestRecoveryPointTimestamp).ToList();
        }

        protected static IEnumerable<IVolumeImage> GetSeedDriveConstrainedMasterImages(
            AgentSeedDriveInfo agentLatestSeedDrive,
            IEnumerable<IVolumeImage> masterVolumeImages)
        {
            if (agentLatestSeedDrive == null)
            {
                return masterVolumeImages;
            }

            return masterVolumeImages.Where(x => x.UtcCreatedTimestamp > agentLatestSeedDrive.UtcLatestRecoveryPointTimestamp).ToList();
        }

        /// <summary>
        /// The images present on both sides (ids compared in one format) whose replicated metadata
        /// hash differs on the target; each gets the source header to apply there.
        /// </summary>
        protected static IEnumerable<ReplicatedVolumeImageMetadataInfo> GetMetadataToUpdate(
            IEnumerable<IVolumeImage> masterVolumeImages,
            IEnumerable<SummaryReplicatedVolumeImageInfo> slaveVolumeImagesInfo,
            Guid agentId)
        {
            return masterVolumeImages
                .Join(
                    slaveVolumeImagesInfo,
                    m => VolumeImageIdGenerator.ConvertTo54XFormat(m.Id, agentId),
                    s => VolumeImageIdGenerator.ConvertTo54XFormat(s.Id, agentId),
                    (m, s) => new { Master = m, Slave = s })
                .Where(pair => !string.Equals(pair.Master.ComputeReplicatedMetadataHash(), pair.Slave.HeaderHash, StringComparison.Ordinal))
                .Select(pair => new ReplicatedVolumeImageMetadataInfo
                                {
                                    Id = pair.Slave.Id,
                                    ImageHeader = pair.Master.Header
                                })
                .ToList();
        }
    }
}
