/*
 * A repository whose data lives in an archive. Beyond IRepository it gives the snapshot registry,
 * the record buffers, its configuration, the archive's manifests and machine group, machine
 * display names, and unmounting.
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
    public interface IBackupRepository : IRepository
    {
        IBackupSnapshotRegistry VolumeSnapshotRegistry { get; }

        /// <summary>
        /// The record buffers the readers of the archive use.
        /// </summary>
        Replay.Core.Contracts.Buffers.IBufferService BufferService { get; }
        /// <summary>
        /// Its IsFrozen flag tells whether anything may be written into the archive locations.
        /// </summary>
        BackupRepositoryConfiguration Configuration { get; }
        IEnumerable<BackupManifest> BackupManifests { get; }
        AgentsGroupInfo AgentsGroupInfo { get; }
        string GetAgentDisplayName(Guid agentId);
        void Unmount();
    }
}
