namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks to delete the recovery points of an agent created in a range of time.
    /// </summary>
    [DataContract]
    public class AdHocDeleteRecoveryPointsRequest : BackgroundJobRequest
    {
        /// <summary>
        /// Gets or sets the start of the range (within it).
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end of the range (outside it).
        /// </summary>
        [DataMember]
        public DateTime EndTime { get; set; }
    }
}
