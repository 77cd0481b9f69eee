namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A span of the timeline that one period of the retention policy covers, cut into cells of one length.
    /// </summary>
    [DataContract]
    public class GranularityInterval
    {
        /// <summary>
        /// Gets or sets the oldest moment of the interval.
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public TimeSpan Duration { get; set; }

        [DataMember]
        public GranularityCellDuration CellDuration { get; set; }

        /// <summary>
        /// Gets or sets the name of the period of the retention policy (KeepAll, KeepOnePerHour, ...).
        /// </summary>
        [DataMember]
        public string RetentionSegment { get; set; }
    }
}
