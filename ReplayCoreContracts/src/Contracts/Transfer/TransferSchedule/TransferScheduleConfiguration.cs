/*
 * Keeps one agenda of transfer schedule items for each day of the week and answers two questions
 * about it: whether any item is scheduled, and which interval step applies at a given moment.
 * Reading a day through the indexer creates and stores an empty agenda for that day. GetInterval,
 * HasScheduledItems and equality never add agendas; they treat a missing or null agenda as an
 * empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule
{
    /// <summary>
    /// When a protection group takes snapshots: an agenda for each day of the week.
    /// </summary>
    [DataContract(Name = "transferScheduleConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferScheduleConfiguration
    {
        private Dictionary<DayOfWeek, TransfersAgenda> _agendasForDays;

        public TransferScheduleConfiguration()
        {
            _agendasForDays = new Dictionary<DayOfWeek, TransfersAgenda>();
        }

        [DataMember(Name = "agendasForDays")]
        public Dictionary<DayOfWeek, TransfersAgenda> AgendasForDays
        {
            // A null field, whether set through the setter or left by deserialization that skips
            // the constructor, is replaced by an empty dictionary on first read, so callers never
            // see null.
            get { return _agendasForDays ?? (_agendasForDays = new Dictionary<DayOfWeek, TransfersAgenda>()); }
            set { _agendasForDays = value; }
        }

        /// <summary>
        /// The agenda of the day; a day without one gets an empty agenda, kept from then on.
        /// </summary>
        public TransfersAgenda this[DayOfWeek dayOfWeek]
        {
            get
            {
                TransfersAgenda agenda;
                // A key that maps to null is treated like a missing key and is overwritten with a
                // fresh agenda.
                if (!AgendasForDays.TryGetValue(dayOfWeek, out agenda) || agenda == null)
                {
                    agenda = new TransfersAgenda();
                    AgendasForDays[dayOfWeek] = agenda;
                }

                return agenda;
            }

            set { AgendasForDays[dayOfWeek] = value; }
        }

        public bool HasScheduledItems
        {
            get { return AgendasForDays.Values.Any(agenda => agenda != null && agenda.TransferScheduleItems.Any()); }
        }

        /// <summary>
        /// The step of the interval that covers the time (on its day of the week); zero when no interval does.
        /// </summary>
        public TimeSpan GetInterval(DateTime time)
        {
            TransfersAgenda agenda;
            if (!AgendasForDays.TryGetValue(time.DayOfWeek, out agenda) || agenda == null)
            {
                return TimeSpan.Zero;
            }

            // The first covering interval in agenda order wins. For example, if Tuesday holds
            // 22:00 to 02:00 with a 30-minute step, then 01:00 on Tuesday matches through the
            // wrap-around test and returns 30 minutes.
            var interval = agenda.TransferScheduleItems.OfType<IntervalTransferScheduleItem>().FirstOrDefault(item => item.Covers(time.TimeOfDay));
            return interval == null ? TimeSpan.Zero : interval.Step;
        }

        public override bool Equals(object obj)
        {
            var other = obj as TransferScheduleConfiguration;
            if (other == null)
            {
                return false;
            }

            // A day without items equals a missing day.
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                // Items are compared in order, so the same items listed in a different order make
                // the configurations unequal.
                if (!ItemsOf(day).SequenceEqual(other.ItemsOf(day)))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var hash = 17;
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                // Each day's number is mixed in before its items, so a missing day and an empty
                // day hash alike, which keeps the hash consistent with Equals.
                hash = ItemsOf(day).Aggregate(hash * 31 + (int)day, (h, item) => h * 31 + (item == null ? 0 : item.GetHashCode()));
            }

            return hash;
        }

        private IEnumerable<TransferScheduleItem> ItemsOf(DayOfWeek day)
        {
            TransfersAgenda agenda;
            return AgendasForDays.TryGetValue(day, out agenda) && agenda != null
                ? (IEnumerable<TransferScheduleItem>)agenda.TransferScheduleItems
                : Enumerable.Empty<TransferScheduleItem>();
        }
    }
}
