using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Clusters
{
    /// <summary>
    /// A cluster whose protection failed; the error is in ErrorDetails.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ProtectClusterFailedEventDetailsInfo : EventDetailsInfo
    {
        public ProtectClusterFailedEventDetailsInfo()
        {
        }

        public ProtectClusterFailedEventDetailsInfo(string clusterName)
        {
            ClusterName = clusterName;
        }

        [DataMember]
        public string ClusterName { get; set; }
    }
}
