using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [CollectionDataContract(Name = "oracleHomeCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleHomeCollection : List<OracleHome>
    {
        public OracleHomeCollection() { }

        public OracleHomeCollection(IEnumerable<OracleHome> collection) : base(collection) { }
    }
}
