using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    [DataContract(Name = "disk", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Disk
    {
        [DataMember(Name = "diskNumber", Order = 1)]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "capacity", Order = 2)]
        public ulong Capacity { get; set; }

        [DataMember(Name = "partitionStyle", Order = 3)]
        public PartitionStyle PartitionStyle { get; set; }

        [DataMember(Name = "busType", Order = 4)]
        public StorageBusType BusType { get; set; }

        public Disk()
        {
            VolumeNames = new VolumeNameCollection();
        }

        [DataMember(Name = "id", Order = 5)]
        public Guid Id { get; set; }

        [DataMember(Name = "name", Order = 6)]
        public string Name { get; set; }

        [DataMember(Name = "bytesPerSector", Order = 7)]
        public uint BytesPerSector { get; set; }

        [DataMember(Name = "sectorsPerTrack", Order = 8)]
        public uint SectorsPerTrack { get; set; }

        [DataMember(Name = "tracksPerCylinder", Order = 9)]
        public uint TracksPerCylinder { get; set; }

        /// <summary>
        /// Gets or sets the format of the virtual disk file behind the disk (for a disk of a virtual machine).
        /// </summary>
        [DataMember(Name = "storageFormat", Order = 10)]
        public VirtualHardDiskStorageFormat StorageFormat { get; set; }

        /// <summary>
        /// Gets or sets whether the disk is a dynamic (LDM) disk.
        /// </summary>
        [DataMember(Name = "isDynamic", Order = 11)]
        public bool IsDynamic { get; set; }

        [DataMember(Name = "isReadOnly", Order = 12)]
        public bool IsReadOnly { get; set; }

        [DataMember(Name = "isOnline", Order = 13)]
        public bool IsOnline { get; set; }

        /// <summary>
        /// Gets or sets the names of the volumes that lie on the disk.
        /// </summary>
        [DataMember(Name = "volumeNames", Order = 14)]
        public VolumeNameCollection VolumeNames { get; set; }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            if (VolumeNames == null)
            {
                VolumeNames = new VolumeNameCollection();
            }
        }
    }
}
