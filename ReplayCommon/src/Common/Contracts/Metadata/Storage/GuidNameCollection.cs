using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    [CollectionDataContract(Name = "guidNameCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class GuidNameCollection : List<VolumeGuidName>
    {
        public GuidNameCollection()
        {
        }

        public GuidNameCollection(IEnumerable<VolumeGuidName> items)
            : base(items)
        {
        }
    }
}
