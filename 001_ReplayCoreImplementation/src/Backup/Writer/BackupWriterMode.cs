namespace Replay.Core.Implementation.Backup.Writer
{
    /// <summary>
    /// The kind of repository whose volume images an archive writer copies.
    /// </summary>
    public enum BackupWriterMode
    {
        Dvm,
        O3EDR,
        O3EPhantom,
        Backup
    }
}
