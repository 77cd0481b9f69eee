/*
 * One weekday's schedule items with value equality. The getter replaces a null list, so Equals and
 * GetHashCode never see null. Two agendas are equal only with the same items in the same order,
 * each item compared by its own Equals, which IntervalTransferScheduleItem overrides.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule
{
    /// <summary>
    /// The transfers of one day of the week.
    /// </summary>
    [DataContract(Name = "transfersAgenda", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransfersAgenda
    {
        private TransferScheduleItemsCollection _transferScheduleItems;

        public TransfersAgenda()
        {
            _transferScheduleItems = new TransferScheduleItemsCollection();
        }

        [DataMember(Name = "transferScheduleItems")]
        public TransferScheduleItemsCollection TransferScheduleItems
        {
            // Data read without the member (the serializer runs no constructor) still gives a list.
            get { return _transferScheduleItems ?? (_transferScheduleItems = new TransferScheduleItemsCollection()); }
            set { _transferScheduleItems = value; }
        }

        public override bool Equals(object obj)
        {
            var other = obj as TransfersAgenda;
            return other != null && TransferScheduleItems.SequenceEqual(other.TransferScheduleItems);
        }

        public override int GetHashCode()
        {
            // Folds from 17, multiplying by 31 per item and adding its hash, with null items
            // counted as 0: one item of hash 5 gives 17*31+5 = 532, and an empty agenda gives 17.
            return TransferScheduleItems.Aggregate(17, (hash, item) => hash * 31 + (item == null ? 0 : item.GetHashCode()));
        }
    }
}
