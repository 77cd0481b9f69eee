/*
 * Holds the mail stores of one Exchange2007StorageGroup as a list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract(Name = "exchange2007MailStoresCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Exchange2007MailStoresCollection : List<Exchange2007MailStore>
    {
        /// <summary>
        /// Declared because the copying constructor would otherwise remove the implicit
        /// parameterless one.
        /// </summary>
        public Exchange2007MailStoresCollection() { }

        public Exchange2007MailStoresCollection(IEnumerable<Exchange2007MailStore> collection) : base(collection) { }
    }
}
