namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The interval of the retention policy a volume image was rolled up into.
    /// </summary>
    [DataContract]
    public class RollupGranularityCell
    {
        [DataMember]
        public DateTime LowerBound { get; set; }

        [DataMember]
        public DateTime UpperBound { get; set; }
    }
}
