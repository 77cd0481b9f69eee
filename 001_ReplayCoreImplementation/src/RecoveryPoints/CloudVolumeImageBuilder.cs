namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Globalization;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Implementation.CloudStorage;
    using Replay.Logging;
    using Replay.Common.Contracts;

    /// <summary>
    /// Builds volume images kept in cloud storage. Only the way the finished image is found differs
    /// from the base builder.
    /// </summary>
    public class CloudVolumeImageBuilder : VolumeImageBuilderBase, ICloudVolumeImageBuilder
    {
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;

        public CloudVolumeImageBuilder(
            IRecoveryPointsStorage recoveryPointsStorage,
            VolumeImageBuilderParameters parameters,
            AgentAssociation agentAssociation,
            IImplementationDependentCloudVolumeSnapshotBuilder snapshotBuilder,
            IVolumeImageFactory volumeImageFactory)
            : base(recoveryPointsStorage, parameters, agentAssociation, snapshotBuilder, volumeImageFactory)
        {
            _recoveryPointsStorage = recoveryPointsStorage;
        }

        /// <summary>
        /// This cast relies on SnapshotBuilder being the cloud snapshot builder the constructor
        /// requires. Any other builder makes it throw InvalidCastException.
        /// </summary>
        public void PerformCloudTransfer(CloudVolumeImageTransferInfo transferInfo, ProgressCallback progress)
        {
            ((IImplementationDependentCloudVolumeSnapshotBuilder)SnapshotBuilder).PerformCloudTransfer(transferInfo, progress);
        }

        protected override IVolumeImage GetVolumeImage(IImplementationDependentVolumeSnapshot volumeSnapshot)
        {
            // Only a cloud snapshot carries the VolumeImageId used for the lookup. Any other
            // snapshot type throws here instead of returning an image.
            var cloudVolumeSnapshot = volumeSnapshot as ICloudVolumeSnapshot;

            if (cloudVolumeSnapshot == null)
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, "Failed to find cloud volume image"));
            }

            // The image is fetched from storage by id rather than built from the snapshot.
            var volumeImage = _recoveryPointsStorage.FindCloudVolumeImage(cloudVolumeSnapshot.VolumeImageId);

            _logger.Debug(
                "Added new cloud volume image '{0}', epoch number '{1}'", volumeImage.DisplayName, volumeImage.EpochNumber);

            return volumeImage;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
