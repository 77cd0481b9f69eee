namespace Replay.Common.Contracts.Metadata.Storage
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Runtime.Serialization;

    /// <summary>
    /// The metadata of a volume of a protected machine.
    /// </summary>
    [DataContract]
    [KnownType(typeof(Replay.Common.Contracts.Virtualization.HyperV.Protection.HyperVDeviceAsVolume))]
    public class Volume
    {
        public Volume()
        {
            MountPoints = new List<string>();
            DiskNumbers = new List<uint>();
        }

        [DataMember]
        public VolumeName Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public List<string> MountPoints { get; set; }

        /// <summary>
        /// Gets whether the metadata names at least one mount point of the volume.
        /// </summary>
        public bool MountPointsSpecified
        {
            get { return MountPoints != null && MountPoints.Count > 0; }
        }

        [DataMember]
        public FileSystemType FileSystem { get; set; }

        [DataMember]
        public ulong RawCapacity { get; set; }

        [DataMember]
        public ulong FormattedCapacity { get; set; }

        [DataMember]
        public ulong UsedCapacity { get; set; }

        [DataMember]
        public uint AllocationUnitSize { get; set; }

        [DataMember]
        public bool IsClusterDisk { get; set; }

        /// <summary>
        /// Gets or sets whether Windows data deduplication is enabled on the volume.
        /// </summary>
        [DataMember]
        public bool IsDeduplicationEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether the volume holds single-instance storage.
        /// </summary>
        [DataMember]
        public bool IsSingleInstanceStorageEnabled { get; set; }

        /// <summary>
        /// Gets or sets the id of the volume in the agent's change tracking driver; null while the driver does not track it.
        /// </summary>
        [DataMember]
        public Guid? DriverId { get; set; }

        [DataMember]
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Gets or sets the numbers of the disks that the volume lies on.
        /// </summary>
        [DataMember]
        public List<uint> DiskNumbers { get; set; }

        /// <summary>
        /// Gets or sets whether a repository of the Core lies on the volume.
        /// </summary>
        [DataMember]
        public bool ContainsRepository { get; set; }

        /// <summary>
        /// Gets or sets whether the machine starts from the volume (it holds the boot files).
        /// </summary>
        [DataMember]
        public bool IsBoot { get; set; }

        /// <summary>
        /// Gets or sets whether the volume holds the operating system.
        /// </summary>
        [DataMember]
        public bool IsSystem { get; set; }

        /// <summary>
        /// Gets or sets whether the volume is a simple one (one extent on one disk; not spanned, striped, mirrored or RAID).
        /// </summary>
        [DataMember]
        public bool IsSimple { get; set; }
    }
}
