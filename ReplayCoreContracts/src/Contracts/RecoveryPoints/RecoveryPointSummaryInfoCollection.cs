/*
 * A list of recovery point summaries that serializes as a data contract collection with the
 * default name.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Recovery point summaries.
    /// </summary>
    [CollectionDataContract]
    public class RecoveryPointSummaryInfoCollection : List<RecoveryPointSummaryInfo>
    {
        public RecoveryPointSummaryInfoCollection()
        {
        }

        /// <summary>
        /// Copies the given summaries and keeps their order.
        /// </summary>
        public RecoveryPointSummaryInfoCollection(IEnumerable<RecoveryPointSummaryInfo> items)
            : base(items)
        {
        }
    }
}
