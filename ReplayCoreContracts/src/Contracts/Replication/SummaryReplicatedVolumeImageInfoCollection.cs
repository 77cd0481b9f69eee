/*
 * A serializable list of volume image replication summaries, given its own collection data
 * contract name so the element keeps that name on the wire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [CollectionDataContract(Name = "summaryReplicatedVolumeImageInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SummaryReplicatedVolumeImageInfoCollection : List<SummaryReplicatedVolumeImageInfo>
    {
        public SummaryReplicatedVolumeImageInfoCollection()
        {
        }

        /// <summary>
        /// Copies the given items in order; a null sequence throws, as List does.
        /// </summary>
        public SummaryReplicatedVolumeImageInfoCollection(IEnumerable<SummaryReplicatedVolumeImageInfo> items)
            : base(items)
        {
        }

    }
}
