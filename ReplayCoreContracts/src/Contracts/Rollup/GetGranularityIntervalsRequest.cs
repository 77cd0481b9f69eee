namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Asks for the granularity intervals a retention policy gives, counted back from the newest recovery point.
    /// </summary>
    [DataContract]
    public class GetGranularityIntervalsRequest
    {
        [DataMember]
        public DateTime NewestRecoveryPointTimestamp { get; set; }

        [DataMember]
        public RetentionPolicy RetentionPolicy { get; set; }
    }
}
