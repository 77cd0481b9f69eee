/*
 * List of abstract schedule items; the KnownType on TransferScheduleItem lets interval items
 * serialize as elements named transferScheduleItem.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule
{
    [CollectionDataContract(Name = "transferScheduleItems", ItemName = "transferScheduleItem", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferScheduleItemsCollection : List<TransferScheduleItem>
    {
    }
}
