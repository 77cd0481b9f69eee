namespace Replay.Common.Contracts.VirtualDiskDriver
{
    using System;

    /// <summary>
    /// How the virtual disk driver presents a mounted volume.
    /// </summary>
    [Flags]
    public enum MountDeviceFlags
    {
        None = 0,

        /// <summary>
        /// The volume is mounted at a drive letter.
        /// </summary>
        IsClassicMount = 1,

        /// <summary>
        /// The volume is mounted at a folder.
        /// </summary>
        IsEuFolder = 2
    }
}
