/*
 * Declares the contract shared by agent objects: identity, type and naming, repository and status,
 * a configuration controller, cluster and virtual machine relations, and calls that fetch metadata
 * and info views. The IAgent constraint on IAgentsDictionary makes every typed agent view in
 * IAgentsProvider a collection of such objects. Metadata comes in two flavors: live calls that
 * take a CancellationToken, and cached calls that take none.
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

namespace Replay.Core.Contracts.Agents
{
    public interface IAgent
    {
        Guid Id { get; }
        AgentType AgentType { get; }
        /// <summary>
        /// Descriptor, DisplayName and Tags are the settable members; id, type and status are
        /// read-only here.
        /// </summary>
        AgentDescriptor Descriptor { get; set; }
        string DisplayName { get; set; }

        /// <summary>
        /// Gets the repository that holds the recovery points of the agent, or null.
        /// </summary>
        IRepository Repository { get; }
        string Tags { get; set; }
        AgentStatus Status { get; }
        string ClientCertificateThumbprint { get; }
        bool IsVolumeGroupingEnabled { get; }
        string EncryptionKeyId { get; }
        bool IsAgentLicenseExpired { get; }
        MachineFlags MachineFlags { get; }
        IAgentConfigurationController Configuration { get; }
        bool IsCluster { get; }
        /// <summary>
        /// ParentClusterId and ParentAgentId are plain Guids, not nullable, so the absence of a
        /// parent has to be expressed by a Guid value rather than by null.
        /// </summary>
        Guid ParentClusterId { get; }
        Guid ParentAgentId { get; }
        VirtualMachineType VirtualMachineType { get; }
        bool IsVirtual { get; }
        /// <summary>
        /// Exposes an object for lock statements, so callers that lock this same instance serialize
        /// their work on one agent.
        /// </summary>
        object LockObject { get; }
        Version LastKnownVersion { get; }
        void Initialize();
        /// <summary>
        /// keepTrackingChanges defaults to false, so Delete(true) deletes with recovery points and
        /// keepTrackingChanges false.
        /// </summary>
        void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false);
        AgentMetadata GetMetadata(CancellationToken cancellationToken);
        /// <summary>
        /// requestIfMissing defaults to false, so GetCachedMetadata() and GetCachedMetadata(true)
        /// are different requests.
        /// </summary>
        AgentMetadata GetCachedMetadata(bool requestIfMissing = false);
        AgentSummaryMetadata GetSummaryMetadata(CancellationToken cancellationToken);
        /// <summary>
        /// Summary metadata has the same live and cached split, but the cached call offers no
        /// requestIfMissing option.
        /// </summary>
        AgentSummaryMetadata GetCachedSummaryMetadata();
        void RemoveAgentInfoCache();
        AgentExportStatusInfo GetExportStatusInfo(bool includeAdHocExports);
        void ForceMetadataCacheUpdate();
        /// <summary>
        /// Four views of the agent at different levels of detail, each fetched by a separate call
        /// with no arguments.
        /// </summary>
        AgentInfo GetInfo();
        AgentInfoSummary GetInfoSummary();
        AgentDetailsInfo GetDetails();
        AgentDashboardInfo GetDashboardInfo();
    }
}
