namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// Kind of a virtual disk to create (VixDiskLibDiskType).
    /// </summary>
    public enum DiskType
    {
        MonolithicSparse = 1,
        MonolithicFlat = 2,
        SplitSparse = 3,
        SplitFlat = 4,
        VmfsFlat = 5,
        StreamOptimized = 6,
        VmfsThin = 7,
        VmfsSparse = 8,
        Unknown = 256
    }
}
