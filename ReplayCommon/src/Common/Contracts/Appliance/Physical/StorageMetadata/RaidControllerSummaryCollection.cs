/*
 * A list of controller summaries that serializes as a named data contract collection and is what
 * GetAllControllersSummary returns; the second constructor copies the given items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [CollectionDataContract(Name = "raidControllerSummaryCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RaidControllerSummaryCollection : List<RaidControllerSummary>
    {
        public RaidControllerSummaryCollection()
        {
        }

        public RaidControllerSummaryCollection(IEnumerable<RaidControllerSummary> items)
            : base(items)
        {
        }
    }
}
