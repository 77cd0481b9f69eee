/*
 * Base of the cluster resource contracts, carrying only a name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    [DataContract(Name = "clusterResource", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterResource
    {
        /// <summary>
        /// With no Name setting, the element is named after the property: Name.
        /// </summary>
        [DataMember(Order = 1)]
        public string Name { get; set; }
    }
}
