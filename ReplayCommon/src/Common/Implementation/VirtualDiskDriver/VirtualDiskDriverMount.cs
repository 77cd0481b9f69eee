namespace Replay.Common.Implementation.VirtualDiskDriver
{
    using System;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Mounts;
    using Replay.Common.Contracts.VirtualDiskDriver;

    /// <summary>
    /// A volume image mounted by the virtual disk driver of another machine, told of by that machine; it is compared with
    /// the mounts of this machine when a new mount is checked, and cannot be dismounted from here.
    /// </summary>
    public class VirtualDiskDriverMount : IVirtualDiskDriverMount
    {
        public VirtualDiskDriverMount(string volumeImageId, VolumeName volumeName, string mountedVolumeDisplayName, string remoteMachineIpAddress, MountType mountType)
        {
            VolumeImageId = volumeImageId;
            VirtualVolumeName = new VolumeName(volumeName == null ? null : volumeName.GuidName, mountedVolumeDisplayName);
            MountPoint = mountedVolumeDisplayName;
            RemoteMachineIpAddress = remoteMachineIpAddress;
            MountType = mountType;
        }

        public string MountPoint { get; private set; }

        public string VolumeImageId { get; private set; }

        /// <summary>
        /// Gets no flags: how the other machine presents the volume is not known here.
        /// </summary>
        public MountFlags Flags
        {
            get { return MountFlags.None; }
        }

        public VolumeName VirtualVolumeName { get; private set; }

        /// <summary>
        /// Gets the address of the machine the volume image is mounted on.
        /// </summary>
        public string RemoteMachineIpAddress { get; private set; }

        public MountType MountType { get; private set; }

        public void Dismount()
        {
            throw new NotSupportedException("A volume image mounted on another machine cannot be dismounted from this one.");
        }
    }
}
