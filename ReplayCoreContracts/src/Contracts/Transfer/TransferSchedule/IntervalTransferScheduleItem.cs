using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule
{
    /// <summary>
    /// Transfers every <see cref="Step"/> from <see cref="StartTime"/> to <see cref="EndTime"/> (times of day); an end
    /// before the start runs past midnight. A zero step is one transfer at the start.
    /// </summary>
    [DataContract(Name = "intervalTransferScheduleItem", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class IntervalTransferScheduleItem : TransferScheduleItem, IEquatable<IntervalTransferScheduleItem>
    {
        public IntervalTransferScheduleItem()
        {
        }

        public IntervalTransferScheduleItem(TimeSpan startTime, TimeSpan endTime, TimeSpan step)
        {
            StartTime = startTime;
            EndTime = endTime;
            Step = step;
        }

        public IntervalTransferScheduleItem(IntervalTransferScheduleItem other)
            : this(other.StartTime, other.EndTime, other.Step)
        {
        }

        [DataMember(Name = "startTime")]
        public TimeSpan StartTime { get; set; }

        [DataMember(Name = "endTime")]
        public TimeSpan EndTime { get; set; }

        [DataMember(Name = "step")]
        public TimeSpan Step { get; set; }

        /// <summary>
        /// Whether the time of day falls within the interval (its ends included).
        /// </summary>
        public bool Covers(TimeSpan timeOfDay)
        {
            return EndTime < StartTime
                ? timeOfDay >= StartTime || timeOfDay <= EndTime
                : timeOfDay >= StartTime && timeOfDay <= EndTime;
        }

        public bool Equals(IntervalTransferScheduleItem other)
        {
            return other != null && StartTime == other.StartTime && EndTime == other.EndTime && Step == other.Step;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IntervalTransferScheduleItem);
        }

        public override int GetHashCode()
        {
            return StartTime.GetHashCode() ^ (EndTime.GetHashCode() * 31) ^ (Step.GetHashCode() * 17);
        }
    }
}
