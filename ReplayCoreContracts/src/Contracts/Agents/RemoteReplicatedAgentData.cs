using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Transfer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "remoteReplicatedAgentData", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteReplicatedAgentData
    {
        [DataMember(Name = "agentMetadata")]
        public AgentMetadata AgentMetadata { get; set; }

        [DataMember(Name = "agentSummaryMetadata")]
        public AgentSummaryMetadata AgentSummaryMetadata { get; set; }

        public static string GetBackupSettingName(string agentId) { return "ReplicatedAgentData_" + agentId; }
    }
}
