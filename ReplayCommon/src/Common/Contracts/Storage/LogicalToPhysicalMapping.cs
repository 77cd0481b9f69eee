using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Where a run of a volume's clusters lies on a physical disk: the disk, the first sector of
    /// the run on it, and the run in clusters of the volume.
    /// </summary>
    [DataContract(Name = "logicalToPhysicalMapping", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LogicalToPhysicalMapping
    {
        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "physicalSectorOffset")]
        public ulong PhysicalSectorOffset { get; set; }

        [DataMember(Name = "logicalClusterOffset")]
        public ulong LogicalClusterOffset { get; set; }

        [DataMember(Name = "logicalClusterLength")]
        public ulong LogicalClusterLength { get; set; }
    }
}
