using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    /// <summary>
    /// The physical disks of a volume.
    /// </summary>
    [CollectionDataContract(Name = "volumePhysicalDisks", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumePhysicalDisksCollection : List<VolumePhysicalDisk>
    {
        public VolumePhysicalDisksCollection()
        {
        }

        public VolumePhysicalDisksCollection(IEnumerable<VolumePhysicalDisk> items)
            : base(items)
        {
        }
    }
}
