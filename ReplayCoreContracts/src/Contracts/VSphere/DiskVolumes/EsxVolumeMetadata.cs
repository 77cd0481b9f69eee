using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Contracts.VSphere.DiskVolumes
{
    /// <summary>
    /// A volume found on a virtual disk of an ESXi virtual machine (or the whole disk taken as one volume).
    /// </summary>
    [DataContract(Name = "esxVolumeMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxVolumeMetadata
    {
        /// <summary>
        /// Host address of the virtual machine agent the volume was read for; the key of the cache.
        /// </summary>
        [DataMember(Order = 1)]
        public string AgentHost { get; set; }

        /// <summary>
        /// Id of the virtual disk the volume is on.
        /// </summary>
        [DataMember(Order = 2)]
        public string DeviceId { get; set; }

        [DataMember(Order = 3)]
        public uint DiskNumber { get; set; }

        /// <summary>
        /// Volume name (GUID form).
        /// </summary>
        [DataMember(Order = 4)]
        public string Name { get; set; }

        [DataMember(Order = 5)]
        public string DisplayName { get; set; }

        [DataMember(Order = 6)]
        public ulong CapacityInBytes { get; set; }

        [DataMember(Order = 7)]
        public ulong BytesPerSector { get; set; }

        [DataMember(Order = 8)]
        public uint AllocationUnitSize { get; set; }

        [DataMember(Order = 9)]
        public EsxVolumeExtentCollection EsxVolumeExtents { get; set; }

        [DataMember(Order = 10)]
        public FileSystemType FileSystem { get; set; }

        [DataMember(Order = 11)]
        public uint VolumeSerialNumber { get; set; }

        [DataMember(Order = 12)]
        public uint VolumeIndex { get; set; }

        [DataMember(Order = 13)]
        public PartitionStyle PartitionStyle { get; set; }

        [DataMember(Order = 14)]
        public Guid GuidType { get; set; }

        [DataMember(Order = 15)]
        public bool IsSystem { get; set; }

        [DataMember(Order = 16)]
        public bool IsBoot { get; set; }

        [DataMember(Order = 17)]
        public bool IsEfiPartition { get; set; }

        [DataMember(Order = 18)]
        public bool IsDynamic { get; set; }

        [DataMember(Order = 19)]
        public bool IsNotSuitableForVss { get; set; }

        [DataMember(Order = 20)]
        public EsxVolumeCapacity UsedCapacity { get; set; }

        [DataMember(Order = 21)]
        public EsxVolumeSnapshotMetadata SnapshotMetadata { get; set; }
    }
}
