using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A physical disk that holds (a part of) a volume, with the sectors of the disk's own metadata
    /// (partition tables and the like) that a volume image carries along for it.
    /// </summary>
    [DataContract(Name = "volumePhysicalDisk", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumePhysicalDisk
    {
        public VolumePhysicalDisk()
        {
            DiskMetadataSectors = new List<VolumePhysicalDiskMetadataSectorRange>();
            Extents = new List<VolumePhysicalDiskExtent>();
        }

        /// <summary>
        /// Gets or sets where the clusters of the volume lie on the disk.
        /// </summary>
        [DataMember(Name = "extents", Order = 1)]
        public List<VolumePhysicalDiskExtent> Extents { get; set; }

        [DataMember(Name = "diskNumber", Order = 2)]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "diskMetadataSectors", Order = 3)]
        public List<VolumePhysicalDiskMetadataSectorRange> DiskMetadataSectors { get; set; }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            if (DiskMetadataSectors == null)
            {
                DiskMetadataSectors = new List<VolumePhysicalDiskMetadataSectorRange>();
            }

            if (Extents == null)
            {
                Extents = new List<VolumePhysicalDiskExtent>();
            }
        }
    }
}
