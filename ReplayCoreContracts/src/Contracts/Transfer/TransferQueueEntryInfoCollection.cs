/*
 * A List of TransferQueueEntryInfo serialized as collection contract
 * transferQueueEntryInfoCollection; the second constructor copies the given items into the new
 * list and, as List does, throws ArgumentNullException on null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    [CollectionDataContract(Name = "transferQueueEntryInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferQueueEntryInfoCollection : List<TransferQueueEntryInfo>
    {
        public TransferQueueEntryInfoCollection() { }

        public TransferQueueEntryInfoCollection(IEnumerable<TransferQueueEntryInfo> collection) : base(collection) { }
    }
}
