namespace Replay.Core.Implementation.Rollup
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Rollup;

    /// <summary>
    /// Asks to roll up the recovery points of one agent, as a part of a rollup.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class AgentRollupJobRequest : ChildBackgroundJobRequest
    {
        [IgnoreDataMember]
        public IAgent Agent { get; set; }

        [DataMember]
        public RetentionPolicy RetentionPolicy { get; set; }

        /// <summary>
        /// Gets or sets the time after which recovery points are not rolled up; the default value means no such bound.
        /// </summary>
        [DataMember]
        public DateTime AgentRollupUpperBoundTime { get; set; }
    }
}
