using System;
using Replay.Core.Contracts.Transfer;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "remoteReplicatedAgentInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteReplicatedAgentInfo
    {
        [DataMember(Name = "agentProtectionConfiguration")]
        public AgentProtectionConfiguration AgentProtectionConfiguration { get; set; }

        [DataMember(Name = "agentProtectionSettings")]
        public AgentProtectionSettings AgentProtectionSettings { get; set; }

        [DataMember(Name = "remoteReplicatedAgentData")]
        public RemoteReplicatedAgentData RemoteReplicatedAgentData { get; set; }

        [DataMember(Name = "serializedAgentClientCertificate")]
        public string SerializedAgentClientCertificate { get; set; }

        [DataMember(Name = "agentRetentionPolicy")]
        public AgentRetentionPolicy AgentRetentionPolicy { get; set; }

        [DataMember(Name = "agentTransferConfiguration")]
        public AgentTransferConfiguration AgentTransferConfiguration { get; set; }
    }
}
