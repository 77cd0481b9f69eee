/*
 * Gives a list of volume image metadata entries its own collection contract name;
 * StartMetadataUpdateRequest sends its entries in this type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [CollectionDataContract(Name = "replicatedVolumeImageMetadataInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedVolumeImageMetadataInfoCollection : List<ReplicatedVolumeImageMetadataInfo>
    {
        public ReplicatedVolumeImageMetadataInfoCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list; a null sequence throws.
        /// </summary>
        public ReplicatedVolumeImageMetadataInfoCollection(IEnumerable<ReplicatedVolumeImageMetadataInfo> items)
            : base(items)
        {
        }

    }
}
