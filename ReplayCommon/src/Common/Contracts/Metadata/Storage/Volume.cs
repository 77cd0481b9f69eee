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

        /// <summary>
        /// Gets or sets the epoch of the last recovery point restored onto this volume (null when none is known),
        /// from which a delta rollback can go on.
        /// </summary>
        [DataMember]
        public uint? PreviousEpochNumber { get; set; }

        /// <summary>
        /// Gets or sets whether nothing was written to the volume since that rollback (null when not known).
        /// </summary>
        [DataMember]
        public bool? IsClean { get; set; }

        /// <summary>
        /// Gets or sets the volume label as the file system knows it.
        /// </summary>
        [DataMember]
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets whether no shadow copy can be taken of the volume.
        /// </summary>
        [DataMember]
        public bool IsNotSuitableForVss { get; set; }

        /// <summary>
        /// Gets or sets the type of the partition that holds the volume.
        /// </summary>
        [DataMember]
        public Replay.Common.Contracts.Win32Api.NativeTypes.PartitionType PartitionType { get; set; }

        /// <summary>
        /// Gets or sets the device path of the volume.
        /// </summary>
        [DataMember]
        public string DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the volume's file system.
        /// </summary>
        [DataMember]
        public long SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the disk quota settings of the volume (null when it has none).
        /// </summary>
        [DataMember]
        public Replay.Common.Contracts.Metadata.Storage.Quota.QuotaSettings Quota { get; set; }

        /// <summary>
        /// Gets or sets the index of the volume among the volumes of its disk.
        /// </summary>
        [DataMember]
        public uint VolumeIndex { get; set; }
    }
}
