/*
 * Describes the Core that owns a repository and the agents it keeps there, as a data contract
 * whose members have fixed serialization positions from 1 to 8. The Agents list is created on
 * first read, so readers never get null from it. That holds even when the object came from a
 * payload with no agents member, because deserialization does not run constructors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Service;
using Replay.Core.Contracts.Events.EventDefinitions.VolumeImages;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.O3E.Phantom.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E.Phantom
{
    /// <summary>
    /// Explicit Order values fix the member sequence on the wire. A member added later should take
    /// the next number, 9, so that the existing members keep their places.
    /// </summary>
    [DataContract]
    public class O3ERepositoryCoreInfo
    {
        // The Core that owns a repository, as written in the repository.
        [DataMember(Order = 1)]
        public Guid CoreId { get; set; }

        [DataMember(Order = 2)]
        public Guid RepositoryId { get; set; }

        [DataMember(Order = 3)]
        public string CoreName { get; set; }

        [DataMember(Order = 4)]
        public string HostName { get; set; }

        [DataMember(Order = 5)]
        public string RepositoryName { get; set; }

        [DataMember(Order = 6)]
        public string RepositoryComment { get; set; }

        /// <summary>
        /// Online starts as false until set.
        /// </summary>
        [DataMember(Order = 7)]
        public bool Online { get; set; }

        /// <summary>
        /// This is the backing store for Agents, and it may hold null until the getter first runs.
        /// </summary>
        private List<O3ERepositoryStoredAgentInfo> _agents;

        // The agents whose recovery points the repository holds for this Core; never null.
        [DataMember(Order = 8)]
        public List<O3ERepositoryStoredAgentInfo> Agents
        {
            // On the first read with _agents null, the ?? creates an empty list and stores it.
            // Later reads return that same list, so items added to it stay in the object.
            get { return _agents ?? (_agents = new List<O3ERepositoryStoredAgentInfo>()); }
            // Stores the given reference as it is, null included, and a null set is turned back
            // into a new empty list on the next read. A list set here is shared with the caller,
            // not copied.
            set { _agents = value; }
        }
    }
}
