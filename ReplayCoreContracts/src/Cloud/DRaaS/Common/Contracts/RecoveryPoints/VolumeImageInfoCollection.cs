using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.RecoveryPoints
{
    /// <summary>
    /// The volume images of a recovery point that a Core sends to the vendor cloud.
    /// </summary>
    [CollectionDataContract(Name = "volumeImageInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeImageInfoCollection : List<VolumeImageInfo>
    {
        public VolumeImageInfoCollection()
        {
        }

        public VolumeImageInfoCollection(IEnumerable<VolumeImageInfo> items)
            : base(items)
        {
        }
    }
}
