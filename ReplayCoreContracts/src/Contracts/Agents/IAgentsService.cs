/*
 * Declares the core's agent management service. It exposes the provider, connection and validation
 * helpers, and adds operations to read volumes and metadata, create, add and repair agents, rename
 * and re-address them, manage VSS writers, and set storage and schedules. It extends
 * IBackupableService. Several reads come in two overloads: one takes only a descriptor, and the
 * other also takes metadata the caller already holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.ServiceHost;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    public interface IAgentsService : Replay.ServiceHost.Contracts.Services.IBackupableService
    {
        IAgentsProvider AgentsProvider { get; }
        IAgentsConnectionHelper AgentsConnectionHelper { get; }
        IAgentsValidationHelper AgentsValidationHelper { get; }
        /// <summary>
        /// The first overload takes only the descriptor, while the next also takes AgentMetadata
        /// for callers that already hold it; the volume group pair below follows the same split.
        /// </summary>
        VolumesCollection GetAgentVolumesAvailableForProtection(AgentDescriptor agentDescriptor);
        VolumesCollection GetAgentVolumesAvailableForProtection(AgentMetadata agentMetadata, AgentDescriptor agentDescriptor);
        VolumeGroupsCollection GetAgentVolumeGroupsAvailableForProtection(AgentDescriptor agentDescriptor);
        /// <summary>
        /// isVolumeGroupingEnabled defaults to true; for an existing agent, a caller can pass
        /// IAgent.IsVolumeGroupingEnabled through.
        /// </summary>
        VolumeGroupsCollection GetAgentVolumeGroupsAvailableForProtection(AgentMetadata agentMetadata, AgentDescriptor agentDescriptor, bool isVolumeGroupingEnabled = true);
        void VerifyAgentVolumesAreNotInConflictWithRepositoryPaths(AgentDescriptor agentDescriptor, VolumeGroupsCollection selectedVolumeGroups, ICollection<string> repositoryPaths);
        void RemoveRepositoryFromAgentsProtectionConfiguration(IRepository repository);
        void AddRepositoryToUnassignedAgents(IRepository repository);
        /// <summary>
        /// Same signature as IAgentsValidationHelper.ValidateSelfProtectRestriction, which this
        /// service also exposes through AgentsValidationHelper.
        /// </summary>
        void ValidateSelfProtectRestriction(StringCollection agentsIdentifiers);
        AgentMetadata GetAgentMetadata(AgentDescriptor agentDescriptor, CancellationToken cancellationToken);
        AgentSummaryMetadata GetAgentSummaryMetadata(AgentDescriptor agentDescriptor, CancellationToken cancellationToken);
        /// <summary>
        /// CreateAgent builds one IAgent from a single request, while AddAgents takes a batch
        /// request and answers with an AddAgentsResponse.
        /// </summary>
        IAgent CreateAgent(AddAgentRequest addAgentRequest);
        AddAgentsResponse AddAgents(AddProtectedAgentsRequest addProtectedAgentsRequest);
        void RepairPairing(AgentDescriptor agentDescriptor);
        void RepairAgent(RepairAgentRequest request, bool abilityToChangeRepository);
        /// <summary>
        /// agentId is a string here, while every other agent id parameter in this interface is a
        /// Guid.
        /// </summary>
        void SetScheduleForVolumes(string agentId, VolumeScheduleUpdateRequest volumeScheduleUpdateRequest);
        void NotifyRepairPairing(Guid agentId);
        void ChangeAgentDisplayName(IAgent agent, string newDisplayName);
        /// <summary>
        /// ChangeHostName and ChangeHostNameOffline share a signature, so the caller picks the
        /// variant by name.
        /// </summary>
        void ChangeHostName(IAgent agent, string newHostName);
        void ChangeHostNameOffline(IAgent agent, string newHostName);
        void ChangePort(IAgent agent, AgentPortChangeRequest portChangeRequest);
        void UpgradeAgentCredentials(AgentDescriptor newDescriptor);
        void ValidateAgentCreationParametersForDeploy(AgentDescriptor esxServerHostDescriptor);
        void UpdateAgentCredentialsForEsxServer(AgentDescriptor esxServerHostDescriptor);
        /// <summary>
        /// Three writer reads return the same response type, and the exclude and include calls
        /// below take the same ExcludedWriter type.
        /// </summary>
        GetVssWritersResponse GetWriters(IAgent agent);
        GetVssWritersResponse GetCachedWriters(IAgent agent);
        GetVssWritersResponse GetExcludedWriters(IAgent agent);
        void ExcludeWriterForAgent(IAgent agent, ExcludedWriter writer);
        void IncludeWriterForAgent(IAgent agent, ExcludedWriter writer);
        IEnumerable<AgentInfo> GetAgentInfos();
        /// <summary>
        /// generateAgentAddedEvent defaults to true, so AddAgent(agent) is the call with the flag
        /// on; its name matches the AgentAdded event of IAgentsServiceEventsProvider.
        /// </summary>
        void AddAgent(IAgent agent, bool generateAgentAddedEvent = true);
        /// <summary>
        /// deleteOldRecoveryPoints has no default, so every caller decides it explicitly.
        /// </summary>
        Guid GetRealRepositoryId(Guid agentId, Guid repositoryId, bool deleteOldRecoveryPoints);
        /// <summary>
        /// Shares its name with IAgentsConnectionHelper.VerifyConnect but takes only a descriptor:
        /// no useNtlm flag and no cancellation token.
        /// </summary>
        Guid VerifyConnect(AgentDescriptor agentDescriptor);
        void ValidateVolumeGroups(AddAgentRequest addAgentRequest);
        AgentFeatures GetAgentFeatures(AgentDescriptor agentDescriptor);
        /// <summary>
        /// Two overloads, by Guid or by an agent already in hand; IAgent.GetDetails returns the
        /// same AgentDetailsInfo type.
        /// </summary>
        AgentDetailsInfo GetAgentDetailsInfo(Guid agentId);
        AgentDetailsInfo GetAgentDetailsInfo(IAgent agent);
        /// <summary>
        /// Takes the same storage configuration type and abilityToChangeRepository flag as
        /// IAgentProtectionConfigurator.SetOrUpdateStorageConfiguration, but addresses the agent by
        /// Guid.
        /// </summary>
        void SetStorageConfiguration(Guid agentId, AgentProtectionStorageConfiguration storageConfiguration, bool abilityToChangeRepository);
    }
}
