/*
 * Serializable details for a failed cluster node protection: the cluster and node names, with the
 * node name also copied into the base AgentDisplayName.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Clusters
{
    /// <summary>
    /// A cluster node whose protection failed; the error is in ErrorDetails.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ProtectClusterNodeFailedEventDetailsInfo : EventDetailsInfo
    {
        public ProtectClusterNodeFailedEventDetailsInfo()
        {
        }

        /// <summary>
        /// Takes no node ID, so AgentIds stays empty, and ErrorDetails is not set here.
        /// </summary>
        public ProtectClusterNodeFailedEventDetailsInfo(string clusterName, string clusterNodeName)
        {
            ClusterName = clusterName;
            ClusterNodeName = clusterNodeName;
            AgentDisplayName = clusterNodeName;
        }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public string ClusterNodeName { get; set; }
    }
}
