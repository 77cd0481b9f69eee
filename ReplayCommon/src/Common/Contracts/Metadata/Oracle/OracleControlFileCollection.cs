using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [CollectionDataContract(Name = "oracleControlFileCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleControlFileCollection : List<OracleControlFile>
    {
        public OracleControlFileCollection() { }

        public OracleControlFileCollection(IEnumerable<OracleControlFile> collection) : base(collection) { }
    }
}
