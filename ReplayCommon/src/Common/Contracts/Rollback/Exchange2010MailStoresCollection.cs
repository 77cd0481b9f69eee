/*
 * Holds the mail stores of an ExchangeServer of the newer layout as a list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract(Name = "exchange2010MailStoresCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Exchange2010MailStoresCollection : List<Exchange2010MailStore>
    {
        /// <summary>
        /// Kept explicit because a declared constructor removes the implicit parameterless one.
        /// </summary>
        public Exchange2010MailStoresCollection() { }

        public Exchange2010MailStoresCollection(IEnumerable<Exchange2010MailStore> collection) : base(collection) { }
    }
}
