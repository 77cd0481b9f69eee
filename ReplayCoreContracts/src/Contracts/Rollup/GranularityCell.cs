namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A span of time in which the retention policy keeps (at most) one recovery point.
    /// </summary>
    [DataContract]
    public class GranularityCell
    {
        /// <summary>
        /// Gets or sets the oldest moment of the cell.
        /// </summary>
        [DataMember]
        public DateTime LowerBound { get; set; }

        /// <summary>
        /// Gets or sets the newest moment of the cell.
        /// </summary>
        [DataMember]
        public DateTime UpperBound { get; set; }

        public override string ToString()
        {
            return LowerBound.ToString("o") + " - " + UpperBound.ToString("o");
        }
    }
}
