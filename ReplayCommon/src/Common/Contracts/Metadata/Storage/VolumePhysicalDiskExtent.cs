using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A run of clusters of a volume and the disk sector where it starts.
    /// </summary>
    [DataContract(Name = "volumePhysicalDiskExtent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumePhysicalDiskExtent
    {
        [DataMember(Name = "logicalClusterOffset")]
        public ulong LogicalClusterOffset { get; set; }

        [DataMember(Name = "logicalClusterLength")]
        public ulong LogicalClusterLength { get; set; }

        [DataMember(Name = "physicalSectorOffset")]
        public ulong PhysicalSectorOffset { get; set; }
    }
}
