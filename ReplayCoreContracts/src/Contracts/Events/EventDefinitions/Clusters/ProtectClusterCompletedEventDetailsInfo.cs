using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Clusters
{
    /// <summary>
    /// The outcome of protecting a cluster or converting one of its nodes.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ProtectClusterCompletedEventDetailsInfo : EventDetailsInfo
    {
        public ProtectClusterCompletedEventDetailsInfo()
        {
        }

        /// <summary>
        /// A cluster whose protection ended with the given numbers of added and failed nodes.
        /// </summary>
        public ProtectClusterCompletedEventDetailsInfo(string clusterName, int addedNodesCount, int failedNodesCount)
        {
            ClusterName = clusterName;
            AddedNodesCount = addedNodesCount;
            FailedNodesCount = failedNodesCount;
        }

        /// <summary>
        /// One node of a cluster, converted to or from a standalone machine.
        /// </summary>
        public ProtectClusterCompletedEventDetailsInfo(string clusterName, string clusterNodeName, Guid clusterNodeId)
        {
            ClusterName = clusterName;
            ClusterNodeName = clusterNodeName;
            AgentDisplayName = clusterNodeName;
            AgentIds.Add(clusterNodeId);
        }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public string ClusterNodeName { get; set; }

        [DataMember]
        public int AddedNodesCount { get; set; }

        [DataMember]
        public int FailedNodesCount { get; set; }
    }
}
