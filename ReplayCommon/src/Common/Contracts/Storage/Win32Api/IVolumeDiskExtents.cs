namespace Replay.Common.Contracts.Storage.Win32Api
{
    /// <summary>
    /// The extents of a volume on its disks as the system reports them for a mounted volume
    /// (a volume of a recovery point does not have them).
    /// </summary>
    public interface IVolumeDiskExtents
    {
    }
}
