namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks to roll up the recovery points of agents (nightly or forced).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class RollupJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// Gets or sets the nightly job the rollup runs as a part of; empty for a forced rollup.
        /// </summary>
        [DataMember]
        public Guid NightlyJobTransactionId { get; set; }

        public bool IsNightlyJob
        {
            get { return NightlyJobTransactionId != Guid.Empty; }
        }

        /// <summary>
        /// Gets or sets the time after which recovery points are not rolled up (those not replicated yet); the
        /// default value means no such bound.
        /// </summary>
        [DataMember]
        public DateTime AgentRollupUpperBoundTime { get; set; }
    }
}
