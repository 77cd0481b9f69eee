namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    /// <summary>
    /// How the files that keep the reference counts are accessed.
    /// </summary>
    public enum FileStorageAccessMode
    {
        FileStream = 0,

        MemoryMappedFile = 1
    }
}
