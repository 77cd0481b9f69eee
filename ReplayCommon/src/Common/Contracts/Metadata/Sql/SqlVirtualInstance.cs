using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [DataContract(Name = "sqlVirtualInstance", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlVirtualInstance : Replay.Common.Contracts.Metadata.Cluster.ClusterResource
    {
        /// <summary>
        /// The network name of the clustered SQL Server instance.
        /// </summary>
        [DataMember]
        public string VirtualServerName { get; set; }

        /// <summary>
        /// The cluster node that owns (runs) the instance now.
        /// </summary>
        [DataMember]
        public string OwnerNodeName { get; set; }
    }
}
