/*
 * A volume snapshot read from an archive. It names the machine and volume, exposes the archived
 * summary and the image header, and can build a header holder or try to set itself up for writing
 * from a light header.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Agents.Groups;

namespace Replay.Core.Contracts.BackupStorage
{
    public interface IBackupBasedVolumeSnapshot : IImplementationDependentVolumeSnapshot
    {
        Guid AgentId { get; }
        Guid VolumeId { get; }
        VolumeImageBackupSummary VolumeSummary { get; }
        VolumeImageHeader Header { get; }
        IVolumeImageHeaderHolder CreateVolumeImageHeaderHolder();
        void TryInitializeWritable(VolumeImageHeaderLight volumeImageHeader);
    }
}
