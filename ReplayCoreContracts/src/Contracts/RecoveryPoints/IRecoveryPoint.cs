/*
 * Contract for one agent's recovery point: its identity, the volume images it groups, the flags
 * set by checks and locks, and the events raised when the point or one of its images is deleted or
 * when an image is added. AddImage and LockImages change its state, while the other members read
 * it. It is disposable, so a holder disposes it when finished.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Replay.Core.Contracts.RecoveryPoints.Components;

    /// <summary>
    /// A recovery point: the volume images of one agent taken together at one moment.
    /// </summary>
    public interface IRecoveryPoint : IDisposable
    {
        /// <summary>
        /// These events use Action delegates instead of EventHandler, so CA1710 is suppressed on
        /// each of the three.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        event Action<IRecoveryPoint> Deleted;

        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        event Action<IVolumeImage> VolumeImageAdded;

        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        event Action<IVolumeImage> VolumeImageDeleted;

        string Id { get; }

        Guid AgentId { get; }

        Guid RepositoryId { get; }

        DateTime UtcCreateTimestamp { get; }

        DateTime UtcModifiedTimestamp { get; }

        string DisplayName { get; }

        IEnumerable<IVolumeImage> VolumeImages { get; }

        IEnumerable<IVolumeImage> DeletedVolumeImages { get; }

        IEnumerable<string> EncryptionKeysIds { get; }

        /// <summary>
        /// Holds the same component-state type that SQL instances and databases use for their
        /// CheckState.
        /// </summary>
        RecoveryPointComponentStates State { get; }

        /// <summary>
        /// Gets whether an image of every volume the point depends on is present.
        /// </summary>
        bool IsComplete { get; }

        bool IsFromEC2Instance { get; }

        bool IsHidden { get; }

        bool IsRelocated { get; }

        bool HasExchangeDatabases { get; }

        bool HasOracleDatabases { get; }

        bool ExchangeChecksumChecked { get; }

        bool OracleIntegrityChecked { get; }

        bool IsFromOrphanedChain { get; }

        bool IsWriteLocked { get; }

        bool IsLocked { get; }

        VolumeImageLockPurposeFlags LockPurposeFlags { get; }

        RecoveryPointInfo GetInfo();

        RecoveryPointSummaryInfo GetSummaryInfo();

        IEnumerable<IVolumeImage> GetAllDependentVolumeImages(bool skipIncremental = false);

        IEnumerable<IVolumeImage> GetOrphanVolumeImages();

        /// <summary>
        /// Pairs the given path with the volume image that holds it and with the path below that
        /// volume's mount point.
        /// </summary>
        VolumeImageComponentPath GetComponentPath(string path);

        void AddImage(IVolumeImage image);

        IEnumerable<IVolumeImageLock> LockImages(VolumeImageLockPurposeFlags lockPurposeFlags);
    }
}
