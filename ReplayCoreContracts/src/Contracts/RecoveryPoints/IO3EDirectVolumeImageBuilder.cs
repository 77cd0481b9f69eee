namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.IO;
    using Replay.Core.Contracts.Replication;

    /// <summary>
    /// Builds a new volume image whose snapshot file the source Core's repository sends directly.
    /// </summary>
    public interface IO3EDirectVolumeImageBuilder : IVolumeImageBuilderBase
    {
        void SetSnapshotIndividualBitmap(Stream bitmap);

        void SetSnapshotFileScid(ulong scid);

        O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo();
    }
}
