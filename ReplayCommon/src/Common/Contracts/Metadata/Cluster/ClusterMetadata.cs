/*
 * Whether a machine belongs to a cluster, and the cluster's details when it does.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    [DataContract(Name = "clusterMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterMetadata
    {
        [DataMember(Name = "hasCluster", Order = 1)]
        public bool HasCluster { get; set; }

        /// <summary>
        /// Nothing here ties this to HasCluster, so it can be null even when HasCluster is true;
        /// check it before use.
        /// </summary>
        [DataMember(Name = "clusterInfo", Order = 2)]
        public ClusterInfo ClusterInfo { get; set; }
    }
}
