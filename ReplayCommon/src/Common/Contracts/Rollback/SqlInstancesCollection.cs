using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract]
    public class SqlInstancesCollection : List<SqlInstance>
    {
        public SqlInstancesCollection() { }

        public SqlInstancesCollection(IEnumerable<SqlInstance> collection) : base(collection) { }
    }
}
