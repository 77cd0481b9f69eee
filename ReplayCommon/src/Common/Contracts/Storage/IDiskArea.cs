namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A run of sectors of a disk (a partition or the space between partitions).
    /// </summary>
    public interface IDiskArea
    {
    }
}
