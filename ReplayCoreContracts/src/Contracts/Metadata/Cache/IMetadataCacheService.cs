/*
 * Contract for the Core's cache of metadata about itself and its agents. Callers read core and
 * per-agent metadata, full or summary, and ask for refreshes of one agent, several agents, an
 * agent's Oracle data or a cluster's shared VHDX data. Four events report update progress and
 * changes, and ReadConfiguration returns the periods that govern refreshing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Metadata.Cache
{
    public interface IMetadataCacheService
    {
        /// <summary>
        /// The settings of the metadata cache (how often agent metadata is refreshed, ...).
        /// </summary>
        MetadataCacheServiceConfiguration ReadConfiguration();

        /// <summary>
        /// All four events pass MetadataCacheServiceEventArgs, which can carry the agent with its
        /// new metadata or the agent with its connection error.
        /// </summary>
        event EventHandler<MetadataCacheServiceEventArgs> MetadataChanged;
        event EventHandler<MetadataCacheServiceEventArgs> MetadataCacheUpdated;
        event EventHandler<MetadataCacheServiceEventArgs> MetadataCacheUpdateFailed;
        event EventHandler<MetadataCacheServiceEventArgs> MetadataCacheUpdating;
        void Initialize();
        CoreMetadata GetCoreMetadata();
        /// <summary>
        /// The write counterpart of GetCoreMetadata: takes core metadata from the caller to store
        /// in the cache.
        /// </summary>
        void UpdateCoreMetadataCache(CoreMetadata metadata);
        CoreSummaryMetadata GetCoreSummaryMetadata();
        AgentMetadata GetAgentMetadata(Guid agentId, bool wait = true);
        AgentSummaryMetadata GetAgentSummaryMetadata(Guid agentId, bool wait = true);
        void ForceAgentMetadataCacheUpdate(Guid agentId, bool ignoreCurrentlyRunningUpdate = false);
        void ForceAgentOracleMetadataCacheUpdate(Guid agentId);
        /// <summary>
        /// Batch form of ForceAgentMetadataCacheUpdate taking a collection of agent ids.
        /// </summary>
        void ForceAgentsMetadataCacheUpdate(AgentIdsCollection agentIds);
        /// <summary>
        /// Unlike the Force methods, this hands back a Task that the caller can await or wait on.
        /// </summary>
        Task StartAgentMetadataCacheUpdate(Guid agentId);
        Exception GetAgentConnectionError(Guid agentId, bool forceConnectionCheck = true);
        void StopMetadataCacheUpdate();
        void WaitForAgentMetadataUpdateTask(Guid agentId);
        void ForceSharedVhdxMetadataCacheUpdate(Guid clusterAgentId);
    }
}
