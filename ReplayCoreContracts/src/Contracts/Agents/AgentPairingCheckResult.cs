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
    [DataContract(Name = "agentPairingCheckResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentPairingCheckResult
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "agentPairingStatus")]
        public AgentPairingStatus AgentPairingStatus { get; set; }

        [DataMember(Name = "agentSummaryMetadata")]
        public AgentSummaryMetadata AgentSummaryMetadata { get; set; }

        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "clusterMembershipType")]
        public ClusterMembershipType ClusterMembershipType { get; set; }
    }
}
