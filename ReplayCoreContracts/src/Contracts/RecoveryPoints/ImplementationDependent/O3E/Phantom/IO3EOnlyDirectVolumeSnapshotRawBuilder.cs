namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System;
    using System.IO;
    using Replay.Core.Contracts.Replication;

    /// <summary>
    /// The snapshot builder of an O3E repository used when a replicated snapshot is written directly
    /// (without the staging area): the source sends the snapshot's individual bitmap and file scid.
    /// </summary>
    public interface IO3EOnlyDirectVolumeSnapshotRawBuilder : IImplementationDependentVolumeSnapshotBuilderBase
    {
        void SetSnapshotIndividualBitmap(Stream bitmap);

        void SetSnapshotFileScid(ulong scid);

        O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo();
    }
}
