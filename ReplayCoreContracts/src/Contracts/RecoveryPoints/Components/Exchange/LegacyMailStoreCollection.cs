/*
 * Holds the mail stores of one Exchange storage group as a list that data contract serialization
 * writes as a collection.
 */
namespace Replay.Core.Contracts.RecoveryPoints.Components.Exchange
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The mail stores of an Exchange 2007 storage group.
    /// </summary>
    [CollectionDataContract]
    public class LegacyMailStoreCollection : List<LegacyMailStore>
    {
        public LegacyMailStoreCollection()
        {
        }

        /// <summary>
        /// Copies the given stores into the new list; a null sequence throws ArgumentNullException.
        /// </summary>
        public LegacyMailStoreCollection(IEnumerable<LegacyMailStore> items)
            : base(items)
        {
        }
    }
}
