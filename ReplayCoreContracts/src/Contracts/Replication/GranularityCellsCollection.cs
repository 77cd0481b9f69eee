/*
 * A list of rollup granularity cells that DataContractSerializer writes under a fixed name and
 * namespace; it adds nothing to List.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [CollectionDataContract(Name = "granularityCellsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class GranularityCellsCollection : List<RollupGranularityCell>
    {
        public GranularityCellsCollection()
        {
        }

        /// <summary>
        /// Throws ArgumentNullException when items is null.
        /// </summary>
        public GranularityCellsCollection(IEnumerable<RollupGranularityCell> items)
            : base(items)
        {
        }

    }
}
