/*
 * A serializable list of VolumeGroup entries. The copying constructor takes any sequence, and a
 * null sequence is rejected by List's constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    [CollectionDataContract(Name = "volumeGroupsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeGroupsCollection : List<VolumeGroup>
    {
        public VolumeGroupsCollection() { }

        public VolumeGroupsCollection(IEnumerable<VolumeGroup> collection) : base(collection) { }
    }
}
