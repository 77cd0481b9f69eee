using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract]
    public class Exchange2010MailStoresCollection : List<Exchange2010MailStore>
    {
        public Exchange2010MailStoresCollection() { }

        public Exchange2010MailStoresCollection(IEnumerable<Exchange2010MailStore> collection) : base(collection) { }
    }
}
