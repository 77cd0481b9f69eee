namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;

    /// <summary>
    /// The state of a volume snapshot in the repository.
    /// </summary>
    [Flags]
    public enum ImplementationDependentVolumeSnapshotStatus : int
    {
        None = 0,

        NoPrevious = 1 << 0,

        HasPrevious = 1 << 1,

        CreatedFullSnapshot = 1 << 2,

        CreatedForwardIncremental = 1 << 3,

        Orphan = 1 << 4,

        Orphaned = 1 << 5,

        OrphanImage = 1 << 6,

        ParentNotFound = 1 << 7
    }
}
