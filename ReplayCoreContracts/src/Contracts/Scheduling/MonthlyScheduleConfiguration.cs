using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Scheduling
{
    /// <summary>
    /// Runs on a day of the month; day 32 means the last day of each month.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/scheduling")]
    public class MonthlyScheduleConfiguration : ScheduleConfiguration
    {
        public const uint LastDayOfMonth = 32;

        [DataMember]
        public uint DayOfMonth { get; set; }
    }
}
