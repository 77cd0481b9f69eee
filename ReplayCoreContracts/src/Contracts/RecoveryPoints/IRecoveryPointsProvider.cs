namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Core.Contracts.CloudStorage;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// The catalog of recovery points and volume images that the Core knows of, loaded from its repositories.
    /// </summary>
    public interface IRecoveryPointsProvider
    {
        event EventHandler<RecoveryPointEventArgs> RecoveryPointAdded;

        /// <summary>
        /// Raised when a recovery point has been written into the catalog storage (not on load).
        /// </summary>
        event EventHandler<RecoveryPointEventArgs> RecoveryPointAddedToStorage;

        event EventHandler<RecoveryPointEventArgs> RecoveryPointDeleted;

        event EventHandler<VolumeImageEventArgs> VolumeImageDeleted;

        /// <summary>
        /// Gets every visible volume image of the catalog.
        /// </summary>
        IEnumerable<IVolumeImage> VolumeImages { get; }

        /// <summary>
        /// Gets the recovery points of the agent, keyed by recovery point id.
        /// </summary>
        IRecoveryPointsDictionary<IRecoveryPoint> QueryRecoveryPoints(Guid agentId, bool includeUnprotected = true, bool includeUnreadable = true);

        /// <summary>
        /// Gets the recovery points stored in the repository, keyed by recovery point id.
        /// </summary>
        IRecoveryPointsDictionary<IRecoveryPoint> QueryRecoveryPoints(IRepository repository, bool includeUnprotected = true);

        /// <summary>
        /// Same as <see cref="QueryRecoveryPoints(IRepository, bool)"/>, with the hidden recovery points too.
        /// </summary>
        IRecoveryPointsDictionary<IRecoveryPoint> QueryRecoveryPointsIncludingHidden(IRepository repository);

        IRecoveryPointsDictionary<ICloudRecoveryPoint> QueryCloudRecoveryPoints(Guid agentId);

        /// <summary>
        /// Gets the recovery point; throws when there is none with this id.
        /// </summary>
        IRecoveryPoint GetRecoveryPoint(string recoveryPointId, bool includeVolumes = true);

        /// <summary>
        /// Gets the recovery point, or null when there is none with this id.
        /// </summary>
        IRecoveryPoint SafeGetRecoveryPoint(string recoveryPointId, bool fill = true);

        /// <summary>
        /// Gets the recovery point, or null when there is none with this id.
        /// </summary>
        IRecoveryPoint FindRecoveryPoint(string recoveryPointId, bool includeVolumes);

        Replay.Core.Contracts.CloudStorage.ICloudRecoveryPoint GetCloudRecoveryPoint(Guid agentId, string recoveryPointId, bool includeVolumes = true, bool isRootCloudRecoveryPoint = false);

        IRecoveryPoint FindLastCloudRecoveryPoint(Guid agentId);

        /// <summary>
        /// Gets the volume image with this id, or null.
        /// </summary>
        IVolumeImage FindVolumeImage(string volumeImageId);

        /// <summary>
        /// Gets the volume image of the agent's volume with this epoch in the repository, or null.
        /// </summary>
        IVolumeImage FindVolumeImage(Guid agentId, Guid driverVolumeId, uint epochNumber, Guid repositoryId);

        IVolumeImage FindVolumeImageByReallyUniqueId(string reallyUniqueId);

        IVolumeImage FindCloudVolumeImage(string volumeImageId);

        IVolumeImage FindCloudVolumeImage(Guid agentId, Guid driverVolumeId, uint epochNumber, Guid repositoryId);

        /// <summary>
        /// Gets the volume images of the volume the driver knows by this id.
        /// </summary>
        IEnumerable<IVolumeImage> FindVolumeImages(Guid driverVolumeId);

        IEnumerable<IVolumeImage> FindVolumeImages(Func<IVolumeImage, bool> predicate);

        /// <summary>
        /// Gets the volume images that match the predicate and have another image of the same agent, volume and epoch.
        /// </summary>
        IEnumerable<IVolumeImage> FindDuplicatedVolumeImages(Func<IVolumeImage, bool> predicate);

        IVolumeImage GetLatestVolumeImageForAgent(Guid agentId, VolumeName volumeName);

        bool AgentHasRecoveryPoints(Guid agentId);

        bool HasEncryptionKey(string encryptionKeyId);
    }
}
