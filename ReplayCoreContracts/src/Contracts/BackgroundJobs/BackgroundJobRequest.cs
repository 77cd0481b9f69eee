using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// The base of every job request; the request type chooses the job.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public abstract class BackgroundJobRequest
    {
        private AgentIdsCollection _agentIds;

        protected BackgroundJobRequest()
        {
            JobId = Guid.NewGuid();
        }

        [DataMember]
        public Guid JobId { get; set; }

        /// <summary>
        /// How many times a job was built over this request.
        /// </summary>
        [DataMember]
        public uint JobStartsCount { get; set; }

        /// <summary>
        /// Whether the job was forced: it runs now, even when its machine's job is paused or was just run
        /// (a pending replication job is forced by a later forced request for the same machine).
        /// </summary>
        [DataMember]
        public bool Force { get; set; }

        /// <summary>
        /// The agents the job works on; empty for core-wide jobs.
        /// </summary>
        [DataMember]
        public AgentIdsCollection AgentIds
        {
            get { return _agentIds ?? (_agentIds = new AgentIdsCollection()); }
            set { _agentIds = value; }
        }

        /// <summary>
        /// Whether the job works on the agent.
        /// </summary>
        public bool InvolvesAgentId(Guid agentId)
        {
            return AgentIds.Contains(agentId);
        }
    }
}
