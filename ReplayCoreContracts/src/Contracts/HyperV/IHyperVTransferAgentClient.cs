/*
 * The calls the Core makes on a host's transfer agent. Most take the snapshot set id of the
 * transfer, and the three that return a stream or driver metadata also take a cancellation token.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Transfers the changed blocks of Hyper-V virtual machines through the agent of their host.
    /// </summary>
    public interface IHyperVTransferAgentClient
    {
        void MarkVolumesSnapshotsConsistencyLevel(VolumeName volumeName, bool isConsistent);

        /// <summary>
        /// Returns the changed blocks of one volume in the snapshot set as a stream, limited to the
        /// volume files passed.
        /// </summary>
        Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, VolumeFilesCollection volumeFiles, CancellationToken cancellationToken);

        DriverMetadata GetClusterDriverMetadata(Guid snapshotSetId, HyperVClusterMetadataRequest request, CancellationToken cancellationToken);

        DriverMetadata GetSharedFolderDriverMetadata(Guid snapshotSetId, HyperVSharedFolderMetadataRequest request, CancellationToken cancellationToken);

        void KeepSessionAlive(Guid snapshotSetId);

        void ClearBitmaps(Guid snapshotSetId);

        void DeleteShadowCopy(Guid snapshotSetId, bool backupSuccessful);

        bool IsAnyVssErrorDuringTransfer(Guid snapshotSetId);

        /// <summary>
        /// Takes no snapshot set id, unlike most calls here.
        /// </summary>
        void CancelSnapshot();
    }
}
