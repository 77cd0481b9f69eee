using System;
using System.Collections.Generic;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// Decides which blocks of each volume and which sectors of each disk an export copies: all of them, or only
    /// what changed since the export that the custom metadata of the target's volume or disk tells of.
    /// </summary>
    public interface IVolumeBlockExportSelector : IDisposable
    {
        void AddVolume(IVolumeMetadata volumeMetadata, IVolumeImageReadOnlyMount readOnlyMount, string customMetadata);

        void AddDisk(IDiskMetadata diskMetadata, string customMetadata);

        void ProcessDisksAndVolumes();

        IBitmap GetBlocksToExport(IVolumeMetadata volumeMetadata);

        IBitmap GetSectorsToExport(IDiskMetadata diskMetadata);

        bool ShouldRecreateDisk(IDiskMetadata diskMetadata);

        /// <summary>Adds the disks and volumes that can't be exported because one they depend on failed.</summary>
        void CascadeFailures(IEnumerable<IRecoveryPointDiskMetadata> failedDisks, IEnumerable<IRecoveryPointVolumeMetadata> failedVolumes,
            ICollection<IRecoveryPointDiskMetadata> cascadeFailedDisks, ICollection<IRecoveryPointVolumeMetadata> cascadeFailedVolumes);

        string GetNewVolumeCustomMetadata(IVolumeMetadata volumeMetadata);

        string GetNewDiskCustomMetadata(IDiskMetadata diskMetadata);
    }
}
