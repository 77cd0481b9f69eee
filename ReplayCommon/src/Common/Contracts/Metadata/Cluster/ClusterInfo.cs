/*
 * A failover cluster as reported in metadata: its name, nodes, quorum volume, resources and disks.
 * The collections start empty on construction, so callers can add to them directly. Resources may
 * hold derived types such as ClusterDisk, which the serializer handles through the ClusterResource
 * list only when it knows those types.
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
    [DataContract(Name = "clusterInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClusterInfo
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Property initializers do not run on deserialization, so a payload without this member
        /// leaves it null.
        /// </summary>
        [DataMember(Name = "nodes", Order = 2)]
        public ClusterNodesCollection Nodes { get; set; } = new ClusterNodesCollection();
        /// <summary>
        /// Left null until it is set; unlike the collections, it has no initializer.
        /// </summary>
        [DataMember(Name = "clusterQuorumVolume", Order = 3)]
        public ClusterQuorumVolume ClusterQuorumVolume { get; set; }

        /// <summary>
        /// The resources of the cluster (a SQL Server virtual instance among them).
        /// </summary>
        [DataMember(Name = "resources", Order = 4)]
        public List<ClusterResource> Resources { get; set; } = new List<ClusterResource>();

        /// <summary>
        /// The disks of the cluster.
        /// </summary>
        [DataMember(Name = "disks", Order = 5)]
        public List<ClusterDisk> Disks { get; set; } = new List<ClusterDisk>();
    }
}
