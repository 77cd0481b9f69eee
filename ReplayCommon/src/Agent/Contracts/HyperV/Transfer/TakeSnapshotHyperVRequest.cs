/*
 * Extends the general snapshot request with what a Hyper-V host agent needs: agent and machine
 * ids, Hyper-V snapshot settings, cluster node ids, volume files and shared disk paths with their
 * owners.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Agent.Contracts.HyperV.Transfer
{
    [DataContract(Name = "takeSnapshotHyperVRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TakeSnapshotHyperVRequest : TakeSnapshotRequest
    {
        /// <summary>
        /// Collections start empty so callers can add to them at once; a deserialized request runs
        /// no constructor and may hold null where a member was absent.
        /// </summary>
        public TakeSnapshotHyperVRequest()
        {
            SharedDiskPaths = new List<string>();
            SharedDiskOwners = new List<Guid>();
            ClusterAgentsIds = new ClusterAgentIdsCollection();
            VolumeFiles = new VolumeFilesCollection();
        }

        /// <summary>
        /// Copies only the volume names of the given request into a new collection; its other
        /// values stay at their defaults, and a null request throws.
        /// </summary>
        public TakeSnapshotHyperVRequest(TakeSnapshotRequest request) : this()
        {
            Volumes = new VolumeNameCollection(request.Volumes);
        }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "virtualMachineId")]
        public Guid VirtualMachineId { get; set; }

        [DataMember(Name = "hyperVSnapshotConfiguration")]
        public HyperVSnapshotConfiguration HyperVSnapshotConfiguration { get; set; }

        [DataMember(Name = "clusterAgentsIds")]
        public ClusterAgentIdsCollection ClusterAgentsIds { get; set; }

        /// <summary>
        /// The files (virtual disks) of the volumes to snapshot.
        /// </summary>
        [DataMember(Name = "volumeFiles")]
        public VolumeFilesCollection VolumeFiles { get; set; }

        [DataMember(Name = "sharedDiskPaths")]
        public List<string> SharedDiskPaths { get; set; }

        [DataMember(Name = "sharedDiskOwners")]
        public List<Guid> SharedDiskOwners { get; set; }
    }
}
