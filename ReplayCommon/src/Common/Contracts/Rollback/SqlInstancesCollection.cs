/*
 * A list of SqlInstance that serializes as the sqlInstancesCollection contract; the second
 * constructor copies the instances given into a new list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract(Name = "sqlInstancesCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlInstancesCollection : List<SqlInstance>
    {
        public SqlInstancesCollection() { }

        public SqlInstancesCollection(IEnumerable<SqlInstance> collection) : base(collection) { }
    }
}
