using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract]
    public class SqlDatabasesCollection : List<string>
    {
        public SqlDatabasesCollection() { }

        public SqlDatabasesCollection(IEnumerable<string> collection) : base(collection) { }
    }
}
