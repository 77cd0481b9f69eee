/*
 * A list of Exchange mail stores that serializes as a collection data contract.
 */
namespace Replay.Core.Contracts.RecoveryPoints.Components.Exchange
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exchange mail stores.
    /// </summary>
    [CollectionDataContract]
    public class MailStoreCollection : List<MailStore>
    {
        public MailStoreCollection()
        {
        }

        /// <summary>
        /// Copies the given stores in their order; a null sequence throws.
        /// </summary>
        public MailStoreCollection(IEnumerable<MailStore> items)
            : base(items)
        {
        }
    }
}
