using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere.DiskVolumes
{
    /// <summary>
    /// The extents of a volume, in the order of the volume's own sectors.
    /// </summary>
    [CollectionDataContract(Name = "esxVolumeExtents", ItemName = "extent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxVolumeExtentCollection : List<EsxVolumeExtent>
    {
        public EsxVolumeExtentCollection()
        {
        }

        public EsxVolumeExtentCollection(IEnumerable<EsxVolumeExtent> extents)
            : base(extents)
        {
        }
    }
}
