/*
 * A serializable list of strings for the volume images to delete, given its own collection data
 * contract name for the wire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [CollectionDataContract(Name = "volumeImagesToDeleteCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeImagesToDeleteCollection : List<string>
    {
        public VolumeImagesToDeleteCollection()
        {
        }

        public VolumeImagesToDeleteCollection(IEnumerable<string> items)
            : base(items)
        {
        }

    }
}
