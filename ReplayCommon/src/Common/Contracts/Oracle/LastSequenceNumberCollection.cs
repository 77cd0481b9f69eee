using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// A serializable list of the last archived-log sequence numbers, one entry per Oracle
    /// instance.
    /// </summary>
    [CollectionDataContract(Name = "lastSequenceNumberCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LastSequenceNumberCollection : List<LogFileLastSequenceNumber>
    {
        public LastSequenceNumberCollection() { }

        public LastSequenceNumberCollection(IEnumerable<LogFileLastSequenceNumber> collection) : base(collection) { }
    }
}
