namespace Replay.Common.Implementation.OperatingSystem
{
    /// <summary>
    /// Whether Windows mounts the volumes of newly attached disks by itself.
    /// </summary>
    public enum DiskAutoMountState
    {
        Enabled,
        Disabled
    }
}
