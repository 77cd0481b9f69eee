namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The length of the cells of a granularity interval.
    /// </summary>
    [DataContract]
    public class GranularityCellDuration
    {
        [DataMember]
        public int Quantity { get; set; }

        [DataMember]
        public GranularityCellDurationUnit Unit { get; set; }

        /// <summary>
        /// Gets the length of a cell; months count as 30 days and years as 365.
        /// </summary>
        public TimeSpan ToTimeSpan()
        {
            switch (Unit)
            {
                case GranularityCellDurationUnit.Hour:
                    return TimeSpan.FromHours(Quantity);
                case GranularityCellDurationUnit.Day:
                    return TimeSpan.FromDays(Quantity);
                case GranularityCellDurationUnit.Week:
                    return TimeSpan.FromDays(7 * Quantity);
                case GranularityCellDurationUnit.Month:
                    return TimeSpan.FromDays(30 * Quantity);
                case GranularityCellDurationUnit.Year:
                    return TimeSpan.FromDays(365 * Quantity);
                default:
                    return TimeSpan.Zero;
            }
        }
    }
}
