namespace Replay.Common.Contracts.Appliance.Physical.StorageObjects
{
    /// <summary>
    /// Partitioning scheme of a disk prepared on the appliance, as the Windows storage management API numbers it.
    /// </summary>
    public enum PartitionStyle
    {
        Unknown = 0,
        Mbr = 1,
        Gpt = 2
    }
}
