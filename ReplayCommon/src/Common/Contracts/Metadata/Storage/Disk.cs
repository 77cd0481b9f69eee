using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    [DataContract(Name = "disk", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Disk
    {
        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "capacity")]
        public ulong Capacity { get; set; }

        [DataMember(Name = "partitionStyle")]
        public PartitionStyle PartitionStyle { get; set; }

        [DataMember(Name = "busType")]
        public StorageBusType BusType { get; set; }

        public Disk()
        {
            VolumeNames = new VolumeNameCollection();
        }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "bytesPerSector")]
        public uint BytesPerSector { get; set; }

        [DataMember(Name = "sectorsPerTrack")]
        public uint SectorsPerTrack { get; set; }

        [DataMember(Name = "tracksPerCylinder")]
        public uint TracksPerCylinder { get; set; }

        /// <summary>
        /// Gets or sets the format of the virtual disk file behind the disk (for a disk of a virtual machine).
        /// </summary>
        [DataMember(Name = "storageFormat")]
        public VirtualHardDiskStorageFormat StorageFormat { get; set; }

        /// <summary>
        /// Gets or sets whether the disk is a dynamic (LDM) disk.
        /// </summary>
        [DataMember(Name = "isDynamic")]
        public bool IsDynamic { get; set; }

        [DataMember(Name = "isReadOnly")]
        public bool IsReadOnly { get; set; }

        [DataMember(Name = "isOnline")]
        public bool IsOnline { get; set; }

        /// <summary>
        /// Gets or sets the names of the volumes that lie on the disk.
        /// </summary>
        [DataMember(Name = "volumeNames")]
        public VolumeNameCollection VolumeNames { get; set; }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (VolumeNames == null)
            {
                VolumeNames = new VolumeNameCollection();
            }
        }
    }
}
