namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    /// <summary>
    /// Reads and writes the blocks of an archived (backup based) volume snapshot.
    /// </summary>
    public interface IBackupVolumeSnapshotReaderWriter : IBackupVolumeSnapshotReader, IBackupVolumeSnapshotWriter
    {
    }
}
