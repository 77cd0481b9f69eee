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
    public interface IBackupSnapshotRegistry : IDisposable
    {
        IDictionary<Guid, IList<IBackupBasedVolumeSnapshot>> VolumeSnapshotsByAgents { get; }
        IList<IBackupBasedVolumeSnapshot> GetVolumeSnapshots(Guid agentId);
        IList<IBackupBasedVolumeSnapshot> GetVolumeSnapshots(Guid agentId, Guid volumeId);
        IBackupBasedVolumeSnapshot GetVolumeSnapshot(Guid agentId, Guid volumeId, ulong enochNumber);
        IBackupBasedVolumeSnapshot GetVolumeSnapshot(string id);
        void Load();

        /// <summary>
        /// The settings of the pipeline that decrypts and decompresses the records of the archive's
        /// volume images encrypted with the given key (none for an empty key id).
        /// </summary>
        Replay.Common.O3E.Contracts.O3ERecordProcessingPipelineParameters GetPipelineParameters(string keyId);
    }
}
