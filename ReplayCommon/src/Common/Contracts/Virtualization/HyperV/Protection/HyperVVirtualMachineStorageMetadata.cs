using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization.HyperV.Protection
{
    /// <summary>
    /// The volumes and disks of a Hyper-V machine as its host sees them.
    /// </summary>
    [DataContract(Name = "hyperVVirtualMachineStorageMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualMachineStorageMetadata
    {
        [DataMember(Name = "volumes")]
        public VolumesCollection Volumes { get; set; }

        [DataMember(Name = "disks")]
        public DisksCollection Disks { get; set; }
    }
}
