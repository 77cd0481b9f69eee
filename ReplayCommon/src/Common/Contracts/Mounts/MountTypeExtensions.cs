namespace Replay.Common.Contracts.Mounts
{
    using System;
    using Replay.Common.Contracts.VirtualDiskDriver;

    /// <summary>
    /// Turns a mount type into the flags of the virtual disk driver.
    /// </summary>
    public static class MountTypeExtensions
    {
        public static MountFlags ToMountFlags(this MountType mountType)
        {
            // A roll forward writes into the image; every other type of mount only reads it.
            var flags = mountType.HasFlag(MountType.RollForward)
                            ? MountFlags.ReadWrite | MountFlags.RollForward
                            : MountFlags.ReadOnly;

            if (mountType.HasFlag(MountType.CloudFolder) || mountType.HasFlag(MountType.CloudDriveLetter) || mountType.HasFlag(MountType.CloudMountPoint))
            {
                flags |= MountFlags.MountCloud;
            }

            return flags;
        }
    }
}
