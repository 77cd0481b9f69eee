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
        [DataMember]
        public string AgentHost { get; set; }

        /// <summary>
        /// Id of the virtual disk the volume is on.
        /// </summary>
        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public uint DiskNumber { get; set; }

        /// <summary>
        /// Volume name (GUID form).
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public ulong CapacityInBytes { get; set; }

        [DataMember]
        public ulong BytesPerSector { get; set; }

        [DataMember]
        public uint AllocationUnitSize { get; set; }

        [DataMember]
        public EsxVolumeExtentCollection EsxVolumeExtents { get; set; }

        [DataMember]
        public FileSystemType FileSystem { get; set; }

        [DataMember]
        public uint VolumeSerialNumber { get; set; }

        [DataMember]
        public uint VolumeIndex { get; set; }

        [DataMember]
        public PartitionStyle PartitionStyle { get; set; }

        [DataMember]
        public Guid GuidType { get; set; }

        [DataMember]
        public bool IsSystem { get; set; }

        [DataMember]
        public bool IsBoot { get; set; }

        [DataMember]
        public bool IsEfiPartition { get; set; }

        [DataMember]
        public bool IsDynamic { get; set; }

        [DataMember]
        public bool IsNotSuitableForVss { get; set; }

        [DataMember]
        public EsxVolumeCapacity UsedCapacity { get; set; }

        [DataMember]
        public EsxVolumeSnapshotMetadata SnapshotMetadata { get; set; }
    }
}
