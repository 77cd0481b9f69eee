/*
 * A list of VolumeRelatedServers declared as a collection data contract. Its second constructor
 * copies an existing sequence into the new list in order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV.RelatedServers
{
    [CollectionDataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeRelatedServersCollection : List<VolumeRelatedServers>
    {
        public VolumeRelatedServersCollection()
        {
        }

        public VolumeRelatedServersCollection(IEnumerable<VolumeRelatedServers> items)
            : base(items)
        {
        }
    }
}
