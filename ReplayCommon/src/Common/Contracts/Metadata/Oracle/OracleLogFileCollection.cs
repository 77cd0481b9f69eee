using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [CollectionDataContract(Name = "oracleLogFileCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleLogFileCollection : List<OracleLogFile>
    {
        public OracleLogFileCollection() { }

        public OracleLogFileCollection(IEnumerable<OracleLogFile> collection) : base(collection) { }
    }
}
