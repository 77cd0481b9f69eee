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

        [DataMember(Order = 1)]
        public VolumeName Name { get; set; }

        [DataMember(Order = 2)]
        public string DisplayName { get; set; }

        [DataMember(Order = 3)]
        public List<string> MountPoints { get; set; }

        /// <summary>
        /// Gets whether the metadata names at least one mount point of the volume.
        /// </summary>
        public bool MountPointsSpecified
        {
            get { return MountPoints != null && MountPoints.Count > 0; }
        }

        [DataMember(Order = 4)]
        public FileSystemType FileSystem { get; set; }

        [DataMember(Order = 5)]
        public ulong RawCapacity { get; set; }

        [DataMember(Order = 6)]
        public ulong FormattedCapacity { get; set; }

        [DataMember(Order = 7)]
        public ulong UsedCapacity { get; set; }

        [DataMember(Order = 8)]
        public uint AllocationUnitSize { get; set; }

        [DataMember(Order = 9)]
        public bool IsClusterDisk { get; set; }

        /// <summary>
        /// Gets or sets whether Windows data deduplication is enabled on the volume.
        /// </summary>
        [DataMember(Order = 10)]
        public bool IsDeduplicationEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether the volume holds single-instance storage.
        /// </summary>
        [DataMember(Order = 11)]
        public bool IsSingleInstanceStorageEnabled { get; set; }

        /// <summary>
        /// Gets or sets the id of the volume in the agent's change tracking driver; null while the driver does not track it.
        /// </summary>
        [DataMember(Order = 12)]
        public Guid? DriverId { get; set; }

        [DataMember(Order = 13)]
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Gets or sets the numbers of the disks that the volume lies on.
        /// </summary>
        [DataMember(Order = 14)]
        public List<uint> DiskNumbers { get; set; }

        /// <summary>
        /// Gets or sets whether a repository of the Core lies on the volume.
        /// </summary>
        [DataMember(Order = 15)]
        public bool ContainsRepository { get; set; }

        /// <summary>
        /// Gets or sets whether the machine starts from the volume (it holds the boot files).
        /// </summary>
        [DataMember(Order = 16)]
        public bool IsBoot { get; set; }

        /// <summary>
        /// Gets or sets whether the volume holds the operating system.
        /// </summary>
        [DataMember(Order = 17)]
        public bool IsSystem { get; set; }

        /// <summary>
        /// Gets or sets whether the volume is a simple one (one extent on one disk; not spanned, striped, mirrored or RAID).
        /// </summary>
        [DataMember(Order = 18)]
        public bool IsSimple { get; set; }

        /// <summary>
        /// Gets or sets the epoch of the last recovery point restored onto this volume (null when none is known),
        /// from which a delta rollback can go on.
        /// </summary>
        [DataMember(Order = 19)]
        public uint? PreviousEpochNumber { get; set; }

        /// <summary>
        /// Gets or sets whether nothing was written to the volume since that rollback (null when not known).
        /// </summary>
        [DataMember(Order = 20)]
        public bool? IsClean { get; set; }

        /// <summary>
        /// Gets or sets the volume label as the file system knows it.
        /// </summary>
        [DataMember(Order = 21)]
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets whether no shadow copy can be taken of the volume.
        /// </summary>
        [DataMember(Order = 22)]
        public bool IsNotSuitableForVss { get; set; }

        /// <summary>
        /// Gets or sets the type of the partition that holds the volume.
        /// </summary>
        [DataMember(Order = 23)]
        public Replay.Common.Contracts.Win32Api.NativeTypes.PartitionType PartitionType { get; set; }

        /// <summary>
        /// Gets or sets the device path of the volume.
        /// </summary>
        [DataMember(Order = 24)]
        public string DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the volume's file system.
        /// </summary>
        [DataMember(Order = 25)]
        public long SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the disk quota settings of the volume (null when it has none).
        /// </summary>
        [DataMember(Order = 26)]
        public Replay.Common.Contracts.Metadata.Storage.Quota.QuotaSettings Quota { get; set; }

        /// <summary>
        /// Gets or sets the index of the volume among the volumes of its disk.
        /// </summary>
        [DataMember(Order = 27)]
        public uint VolumeIndex { get; set; }
    }
}
