/*
 * Abstract base for Hyper-V transfer agent clients. It holds the protected agent and implements
 * one shared operation: recording whether the agent's latest volume snapshot is consistent. To do
 * this it asks the agent's recovery points provider for the latest volume image and writes a
 * HyperVVolumeSnapshotMetadata record onto that image's snapshot. Change-block, driver metadata,
 * bitmap, shadow copy, session and cancel operations are left abstract for subclasses.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.HyperV.Transfer
{
    public abstract class HyperVTransferAgentClient : IHyperVTransferAgentClient
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        protected HyperVTransferAgentClient(IProtectedAgent agent)
        {
            Agent = agent;
        }

        protected IProtectedAgent Agent { get; }

        /// <summary>
        /// Marks only the latest image's snapshot. If none is found, it logs an error and returns
        /// without throwing, so the caller cannot tell that nothing was written. The metadata key
        /// is the type name, HyperVVolumeSnapshotMetadata.
        /// </summary>
        public void MarkVolumesSnapshotsConsistencyLevel(VolumeName volumeName, bool isConsistent)
        {
            IImplementationDependentVolumeSnapshot lastVolumeSnapshot = FindLastVolumeSnapshot(volumeName);

            if (lastVolumeSnapshot == null)
            {
                _logger.Error(
                    "Unable to find last snapshot for the volume {0}. The next base image will be forced",
                    volumeName.DisplayName);

                return;
            }

            var consistencyMetadata = new HyperVVolumeSnapshotMetadata
            {
                IsSnapshotConsistent = isConsistent
            };

            lastVolumeSnapshot.WriteCustomMetadata(
                nameof(HyperVVolumeSnapshotMetadata), consistencyMetadata);
        }

        private IImplementationDependentVolumeSnapshot FindLastVolumeSnapshot(
            VolumeName volumeName)
        {
            // The as cast yields null when there is no latest image or it is not an
            // IVolumeImageInternal, and ?. passes that null up to the caller.
            var lastVolumeBackup = FindLastVolumeImage(volumeName) as IVolumeImageInternal;

            return lastVolumeBackup?.VolumeSnapshot;
        }

        private IVolumeImage FindLastVolumeImage(VolumeName volumeName)
        {
            // The cast to the concrete ProtectedAgent throws InvalidCastException if Agent is any
            // other IProtectedAgent implementation.
            IRecoveryPointsProvider provider =
                ((ProtectedAgent)Agent).RecoveryPointsProvider;

            return provider.GetLatestVolumeImageForAgent(Agent.Id, volumeName);
        }

        public abstract Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName,
            VolumeFilesCollection volumeFiles,
            CancellationToken cancellationToken);

        public abstract DriverMetadata GetClusterDriverMetadata(Guid snapshotSetId,
            HyperVClusterMetadataRequest request, CancellationToken cancellationToken);

        public abstract DriverMetadata GetSharedFolderDriverMetadata(Guid snapshotSetId,
            HyperVSharedFolderMetadataRequest request,
            CancellationToken cancellationToken);

        public abstract void KeepSessionAlive(Guid snapshotSetId);

        public abstract void ClearBitmaps(Guid snapshotSetId);

        public abstract void DeleteShadowCopy(Guid snapshotSetId, bool backupSuccessful);

        public abstract bool IsAnyVssErrorDuringTransfer(Guid snapshotSetId);

        public abstract void CancelSnapshot();
    }
}
