/*
 * A remote core in the slave role. It extends IRemoteCore with its Uri, a reachability flag, its
 * configuration, the agents replicated to it, and the ICoreReplicationClient that the slave-agent
 * session calls take. It adds agents by request or by demand, each returning a Guid. It reads and
 * sets the replication policy, reads pairing and summary info, and deletes a single agent, the
 * core, or the pairing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.SeedDrive;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteSlaveCore : IRemoteCore
    {
        /// <summary>
        /// IsReachable has a public setter, so callers outside the core can change it.
        /// </summary>
        bool IsReachable { get; set; }
        IEnumerable<IRemoteReplicatedSlaveAgent> ReplicatedAgents { get; }
        RemoteSlaveCoreConfiguration RemoteSlaveCoreConfiguration { get; }
        Uri Uri { get; }
        /// <summary>
        /// The verifying and plain lookups both take an agent id and return the same type.
        /// </summary>
        IRemoteReplicatedSlaveAgent FindReplicatedAgentByIdWithVerify(Guid agentId);
        /// <summary>
        /// forceRefresh defaults to false here but is required in GetPairingStatus, and
        /// IsReplicationAvailable instead takes useCachedStatus.
        /// </summary>
        RemoteSlaveCoreInfo GetInfo(bool forceRefresh = false);
        ReplicationCoreSummaryInfo GetSummaryInfo();
        ReplicationPairingStatus GetPairingStatus(bool forceRefresh);
        /// <summary>
        /// Delete takes no arguments, while DeletePairing takes a deleteRecoveryPoints flag.
        /// </summary>
        void Delete();
        Guid AddAgentsByRequest(AddAgentsRequest addAgentsRequest);
        Guid AddAgentsByDemand(AddAgentsDemand addAgentsDemand);
        bool IsReplicationAvailable(bool useCachedStatus);
        /// <summary>
        /// Returns a MasterCorePairingStatus, the type that IRemoteMasterCore.SyncPairingStatus and
        /// IRemoteReplicatedMasterAgent.SyncInfo accept.
        /// </summary>
        MasterCorePairingStatus GetMasterCorePairingStatus();
        void DeleteAgent(Guid agentId);
        void DeletePairing(bool deleteRecoveryPoints);
        /// <summary>
        /// Changes the cache lifetime that IRemoteSlaveCoreFactory.Create takes when the core is
        /// made.
        /// </summary>
        void ChangeCacheLifetime(TimeSpan newCacheLifetime);
        RemoteAgentRecoveryPointsInfoCollection GetReplicatedAgentsRecoveryPointsInfo();
        void UpdateSettings(UpdateCoreSettingsRequest coreRequest);
        ReplicationPolicy GetReplicationPolicy();
        void SetReplicationPolicy(ReplicationPolicy policy);
        ICoreReplicationClient GetCoreReplicationClient();
        /// <summary>
        /// SetPairingDemand and SetPairingRequest take the same address and summary info.
        /// </summary>
        void SetPairingDemand(Uri uri, RemoteCoreSummaryInfo coreSummaryInfo);
        void SetPairingRequest(Uri uri, RemoteCoreSummaryInfo coreSummaryInfo);
        IRemoteReplicatedSlaveAgent FindReplicatedAgentById(Guid agentId);

    }
}
