/*
 * A list of Oracle instances that serializes as the oracleInstanceCollection contract; the second
 * constructor copies the given items into the new list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [CollectionDataContract(Name = "oracleInstanceCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleInstanceCollection : List<OracleInstance>
    {
        public OracleInstanceCollection() { }

        public OracleInstanceCollection(IEnumerable<OracleInstance> collection) : base(collection) { }
    }
}
