/*
 * A list of enclosure summaries that serializes as a named data contract collection and is held by
 * RaidControllerSummary; the second constructor copies the given items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [CollectionDataContract(Name = "enclosureSummaryCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EnclosureSummaryCollection : List<EnclosureSummary>
    {
        public EnclosureSummaryCollection()
        {
        }

        public EnclosureSummaryCollection(IEnumerable<EnclosureSummary> items)
            : base(items)
        {
        }
    }
}
