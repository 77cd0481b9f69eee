using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [CollectionDataContract(Name = "pluggableDatabaseCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PluggableDatabaseCollection : List<PluggableDatabase>
    {
        public PluggableDatabaseCollection() { }

        public PluggableDatabaseCollection(IEnumerable<PluggableDatabase> collection) : base(collection) { }
    }
}
