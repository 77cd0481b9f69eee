/*
 * Holds an ExchangeServer's storage groups as a named list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract(Name = "exchange2007StorageGroupsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Exchange2007StorageGroupsCollection : List<Exchange2007StorageGroup>
    {
        public Exchange2007StorageGroupsCollection() { }

        /// <summary>
        /// Throws on a null source, as List does; the groups themselves are shared, not copied.
        /// </summary>
        public Exchange2007StorageGroupsCollection(IEnumerable<Exchange2007StorageGroup> collection) : base(collection) { }
    }
}
