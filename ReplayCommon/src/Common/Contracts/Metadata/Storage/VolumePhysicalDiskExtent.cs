using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A run of clusters of a volume and the disk sector where it starts.
    /// </summary>
    [DataContract(Name = "volumePhysicalDiskExtent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumePhysicalDiskExtent
    {
        [DataMember(Name = "logicalClusterOffset", Order = 1)]
        public ulong LogicalClusterOffset { get; set; }

        [DataMember(Name = "logicalClusterLength", Order = 2)]
        public ulong LogicalClusterLength { get; set; }

        [DataMember(Name = "physicalSectorOffset", Order = 3)]
        public ulong PhysicalSectorOffset { get; set; }
    }
}
