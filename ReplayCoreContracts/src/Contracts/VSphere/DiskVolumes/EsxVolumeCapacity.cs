using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere.DiskVolumes
{
    /// <summary>
    /// Used capacity of a volume, from its allocated blocks; not valid when the host could not report them.
    /// </summary>
    [DataContract(Name = "esxVolumeCapacity", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxVolumeCapacity
    {
        [DataMember(Order = 1)]
        public ulong UsedCapacityInBytes { get; set; }

        [DataMember(Order = 2)]
        public bool IsUsedCapacityValid { get; set; }
    }
}
