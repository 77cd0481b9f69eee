/*
 * A list of slave core ids that can be serialized. The collection contract sets its wire name, and
 * the second constructor copies any sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup
{
    [CollectionDataContract(Name = "slaveCoreIdsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SlaveCoreIdsCollection : List<Guid>
    {
        public SlaveCoreIdsCollection() { }

        public SlaveCoreIdsCollection(IEnumerable<Guid> collection) : base(collection) { }
    }
}
