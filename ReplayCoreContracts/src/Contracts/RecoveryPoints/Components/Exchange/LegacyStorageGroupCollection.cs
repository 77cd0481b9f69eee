/*
 * A list of Exchange storage groups that serializes as a collection data contract.
 */
namespace Replay.Core.Contracts.RecoveryPoints.Components.Exchange
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exchange storage groups.
    /// </summary>
    [CollectionDataContract]
    public class LegacyStorageGroupCollection : List<LegacyStorageGroup>
    {
        public LegacyStorageGroupCollection()
        {
        }

        /// <summary>
        /// Copies the given groups in their order; a null sequence throws, as List does.
        /// </summary>
        public LegacyStorageGroupCollection(IEnumerable<LegacyStorageGroup> items)
            : base(items)
        {
        }
    }
}
