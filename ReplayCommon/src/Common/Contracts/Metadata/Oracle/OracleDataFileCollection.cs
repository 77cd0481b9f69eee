using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [CollectionDataContract(Name = "oracleDataFileCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDataFileCollection : List<OracleDataFile>
    {
        public OracleDataFileCollection() { }

        public OracleDataFileCollection(IEnumerable<OracleDataFile> collection) : base(collection) { }
    }
}
