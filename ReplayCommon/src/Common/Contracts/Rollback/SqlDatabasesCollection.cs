/*
 * A list of SqlDatabase that serializes as the sqlDatabasesCollection contract; SqlInstance keeps
 * its databases in one, and the second constructor copies the items given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract(Name = "sqlDatabasesCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlDatabasesCollection : List<SqlDatabase>
    {
        public SqlDatabasesCollection() { }

        public SqlDatabasesCollection(IEnumerable<SqlDatabase> collection) : base(collection) { }
    }
}
