namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;

    /// <summary>
    /// The state of a volume snapshot in the repository.
    /// </summary>
    /// <remarks>
    /// The values share their bits with VolumeImageStatus (a volume image takes the status of its
    /// snapshot as it is): an incremental is Success, a snapshot without previous one is BaseImage.
    /// </remarks>
    [Flags]
    public enum ImplementationDependentVolumeSnapshotStatus : int
    {
        None = 0,

        HasPrevious = 1 << 0,

        CreatedForwardIncremental = HasPrevious,

        NoPrevious = 1 << 1,

        CreatedFullSnapshot = NoPrevious,

        OrphanImage = 1 << 2,

        ParentNotFound = 1 << 3,

        /// <summary>
        /// The parent snapshot is missing or orphaned itself.
        /// </summary>
        Orphaned = ParentNotFound,

        /// <summary>
        /// The snapshot starts its chain (has no parent); a chain walk ends at it.
        /// </summary>
        Orphan = NoPrevious
    }
}
