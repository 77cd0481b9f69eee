/*
 * List of schedule templates; the bare CollectionDataContract gives its contract the default name
 * and namespace, and the second constructor copies the given items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule.Templates
{
    [CollectionDataContract]
    public class TransferScheduleTemplatesCollection : List<TransferScheduleTemplate>
    {
        public TransferScheduleTemplatesCollection() { }

        public TransferScheduleTemplatesCollection(IEnumerable<TransferScheduleTemplate> collection) : base(collection) { }
    }
}
