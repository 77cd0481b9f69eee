using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere.DiskVolumes
{
    /// <summary>
    /// A run of sectors of a virtual disk that belongs to a volume; both offsets are inclusive.
    /// </summary>
    [DataContract(Name = "esxVolumeExtent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxVolumeExtent
    {
        [DataMember(Order = 1)]
        public ulong StartSectorOffset { get; set; }

        [DataMember(Order = 2)]
        public ulong EndSectorOffset { get; set; }

        /// <summary>
        /// Number of sectors in the extent.
        /// </summary>
        public ulong SectorCount
        {
            get { return EndSectorOffset - StartSectorOffset + 1; }
        }
    }
}
