/*
 * Creates volume image objects over existing snapshots, one method for implementation-dependent
 * snapshots and one for backup-based ones. Each image is paired with a new
 * VolumeImageRepositoryMonitor. The image takes the monitor in its constructor, and the monitor is
 * initialized with the image and repository only after the image exists. That order breaks the
 * mutual dependency between them.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public class VolumeImageFactory : IVolumeImageFactory
    {
        private readonly IWhiteLabelingService _whiteLabelingService;

        public VolumeImageFactory(IWhiteLabelingService whiteLabelingService)
        {
            _whiteLabelingService = whiteLabelingService;
        }

        /// <summary>
        /// When no header is passed, it is read through the snapshot's header holder. The header is
        /// then given to TryInitializeWritable before the image is built, so the image sees a
        /// snapshot already prepared with that header.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It will be disposed later. Hopefully...")]
        public IVolumeImage Create(IRepository repository, AgentAssociation agentAssociation, IImplementationDependentVolumeSnapshot volumeSnapshot, VolumeImageHeaderLight header = null)
        {
            IVolumeImageHeaderHolder volumeImageHeaderHolder = volumeSnapshot.CreateVolumeImageHeaderHolder();
            if (header == null)
            {
                header = volumeImageHeaderHolder.ReadVolumeImageHeaderLight();
            }

            volumeSnapshot.TryInitializeWritable(header);
            // The monitor is created empty here and bound after the image is constructed;
            // initializing it earlier is impossible because the image does not exist yet.
            var volumeImageRepositoryMonitor = new VolumeImageRepositoryMonitor();
            var volumeImage = new VolumeImage(volumeSnapshot, repository.GetSummaryInfo(), agentAssociation, volumeImageHeaderHolder, _whiteLabelingService, volumeImageRepositoryMonitor);
            volumeImageRepositoryMonitor.Initialize(volumeImage, repository);
            return volumeImage;
        }

        /// <summary>
        /// Backup-based snapshots skip the header holder and the writable initialization; only the
        /// monitor pairing is shared with Create.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It will be disposed later. Hopefully...")]
        public IVolumeImage CreateFromBackup(IRepository repository, AgentAssociation agentAssociation, IBackupBasedVolumeSnapshot volumeSnapshot)
        {
            var volumeImageRepositoryMonitor = new VolumeImageRepositoryMonitor();
            var volumeImage = new BackupVolumeImage(volumeSnapshot, repository.GetSummaryInfo(), agentAssociation, _whiteLabelingService, volumeImageRepositoryMonitor);
            volumeImageRepositoryMonitor.Initialize(volumeImage, repository);
            return volumeImage;
        }
    }
}
