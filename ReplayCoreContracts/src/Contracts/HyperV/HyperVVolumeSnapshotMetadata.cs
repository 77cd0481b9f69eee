using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Kept with a volume snapshot of a Hyper-V virtual machine: whether the snapshot was taken consistent
    /// (application-consistent checkpoint) or only crash-consistent.
    /// </summary>
    [DataContract(Name = "hyperVVolumeSnapshotMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVolumeSnapshotMetadata
    {
        [DataMember(Order = 1)]
        public bool IsSnapshotConsistent { get; set; }
    }
}
