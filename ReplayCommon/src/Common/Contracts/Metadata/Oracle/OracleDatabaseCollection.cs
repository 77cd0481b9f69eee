using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [CollectionDataContract(Name = "oracleDatabaseCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDatabaseCollection : List<OracleDatabase>
    {
        public OracleDatabaseCollection() { }

        public OracleDatabaseCollection(IEnumerable<OracleDatabase> collection) : base(collection) { }
    }
}
