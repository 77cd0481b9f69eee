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
        [DataMember(Order = 1)]
        public DateTime LowerBound { get; set; }

        [DataMember(Order = 2)]
        public DateTime UpperBound { get; set; }

        /// <summary>
        /// Gets or sets whether the cell was rolled up out of turn (an ad hoc delete, or a rollup asked by another Core)
        /// rather than by the retention policy.
        /// </summary>
        [DataMember(Order = 3)]
        public bool IsAdHoc { get; set; }
    }
}
