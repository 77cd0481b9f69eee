using System.Runtime.Serialization;
using Replay.Common.Contracts.WmiApi.Services;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// A node of a failover cluster: its name, its fully qualified domain name, its state in the cluster and
    /// the state of the agent service on it.
    /// </summary>
    [DataContract(Name = "clusterNode", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterNode
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "fqdn", Order = 2)]
        public string FQDN { get; set; }

        [DataMember(Name = "state", Order = 3)]
        public ClusterNodeState State { get; set; }

        [DataMember(Name = "agentServiceState", Order = 4)]
        public State AgentServiceState { get; set; }
    }
}
