using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// A node of a failover cluster: its name and its fully qualified domain name.
    /// </summary>
    [DataContract(Name = "clusterNode", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterNode
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "fqdn")]
        public string FQDN { get; set; }
    }
}
