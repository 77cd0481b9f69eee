/*
 * Holds a machine's replication settings: one entry for each target Core, a priority, the name the
 * replica uses and the remote Core's summary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "agentReplicationSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentReplicationSettings
    {
        /// <summary>
        /// A machine not yet replicated has no target Core.
        /// </summary>
        public AgentReplicationSettings()
        {
            // Only constructed instances start with an empty list. DataContractSerializer does not
            // run constructors, so after deserializing data without this element the list is null.
            AgentRemoteSlaveCoreSettings = new List<AgentRemoteSlaveCoreSetting>();
        }


        [DataMember(Name = "agentRemoteSlaveCoreSettings")]
        public List<AgentRemoteSlaveCoreSetting> AgentRemoteSlaveCoreSettings { get; set; }

        /// <summary>
        /// Defaults to Lowest (0) when it is not set.
        /// </summary>
        [DataMember(Name = "priority")]
        public AgentReplicationPriority Priority { get; set; }
        [DataMember(Name = "replicatedAgentName")]
        public string ReplicatedAgentName { get; set; }
        [DataMember(Name = "remoteCoreSummaryInfo")]
        public RemoteCoreSummaryInfo RemoteCoreSummaryInfo { get; set; }
    }
}
