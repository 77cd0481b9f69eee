namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Where a virtual disk file keeps a custom metadata item: in its descriptor (metadata region) or in its user area.
    /// </summary>
    public enum VirtualDiskCustomMetadataLocation
    {
        Descriptor = 0,
        User = 1
    }
}
