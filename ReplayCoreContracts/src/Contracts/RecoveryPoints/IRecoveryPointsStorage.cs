namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// The writable side of the recovery point catalog.
    /// </summary>
    public interface IRecoveryPointsStorage : IRecoveryPointsProvider
    {
        /// <summary>
        /// Adds the image to the catalog, into the recovery point it belongs to (created when missing).
        /// </summary>
        void AddVolumeImage(IVolumeImage volumeImage, bool raiseEvents = true);

        bool RepositoryHasRecoveryPoints(Guid repositoryId);

        /// <summary>
        /// Hides the recovery points of the repository (while it is offline, for example).
        /// </summary>
        void HideForRepository(Guid repositoryId);

        void ShowForRepository(Guid repositoryId);

        /// <summary>
        /// Removes the recovery points of the repository from the catalog, leaving the repository as it is.
        /// </summary>
        void RemoveForRepository(Guid repositoryId);
    }
}
