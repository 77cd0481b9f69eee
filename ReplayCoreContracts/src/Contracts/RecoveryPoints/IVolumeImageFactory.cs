/*
 * Declares the two ways of making a volume image: from a snapshot that the repository stores
 * itself, or from a backup-based snapshot, each tied to a repository and an agent association.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Core.Contracts.BackupStorage;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// Creates the volume image of a volume snapshot.
    /// </summary>
    public interface IVolumeImageFactory
    {
        IVolumeImage Create(IRepository repository, AgentAssociation agentAssociation, IImplementationDependentVolumeSnapshot volumeSnapshot, VolumeImageHeaderLight header = null);

        IVolumeImage CreateFromBackup(IRepository repository, AgentAssociation agentAssociation, IBackupBasedVolumeSnapshot volumeSnapshot);
    }
}
