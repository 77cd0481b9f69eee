using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract]
    public class Exchange2007MailStoresCollection : List<string>
    {
        public Exchange2007MailStoresCollection() { }

        public Exchange2007MailStoresCollection(IEnumerable<string> collection) : base(collection) { }
    }
}
