/*
 * Wraps a list of GranularityInterval as a collection data contract, so it serializes as a plain
 * list of intervals.
 */
namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Granularity intervals, the newest first.
    /// </summary>
    [CollectionDataContract]
    public class GranularityIntervalsCollection : List<GranularityInterval>
    {
        public GranularityIntervalsCollection()
        {
        }

        /// <summary>
        /// Keeps the enumeration order of the items, so any newest-first order has to come from the
        /// caller.
        /// </summary>
        public GranularityIntervalsCollection(IEnumerable<GranularityInterval> items)
            : base(items)
        {
        }
    }
}
