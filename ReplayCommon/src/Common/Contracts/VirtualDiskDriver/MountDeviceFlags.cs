namespace Replay.Common.Contracts.VirtualDiskDriver
{
    /// <summary>
    /// The flags of a driver mount (IVirtualDiskDriverMount.Flags) that tell how the driver presents the mounted volume.
    /// </summary>
    public static class MountDeviceFlags
    {
        /// <summary>
        /// The volume is mounted at a drive letter.
        /// </summary>
        public const MountFlags IsClassicMount = MountFlags.IsClassicMount;

        /// <summary>
        /// The volume is mounted at a folder.
        /// </summary>
        public const MountFlags IsEuFolder = MountFlags.IsEuFolder;
    }
}
