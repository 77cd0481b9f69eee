/*
 * Extends the Hyper-V server agent with work across the whole cluster. It lists the active and
 * protected nodes and the remote servers related to the cluster and its shared disks. It pauses,
 * resumes and protects volumes named by a VolumeNameCollection, and it handles shared virtual
 * disks and the virtual machines that own them. GetSharedDisksOwners yields Guids of the same type
 * that GetSharedVhdxVirtualMachineSummary and ProtectVirtualMachineVolumes take as
 * sharedVhdxOwners.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.HyperV;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;

namespace Replay.Core.Contracts.HyperV.Agents
{
    public interface IHyperVClusterAgent : IHyperVServerAgent
    {
        StringCollection ClusterRelatedRemoteServers { get; }
        IEnumerable<string> SharedDisksRelatedRemoteServers { get; }
        void ResumeProtection(VolumeNameCollection volumeNames);
        /// <summary>
        /// Follows the Try pattern. The bool reports whether a node agent with that name was found,
        /// and the out parameter carries it.
        /// </summary>
        bool TryGetHyperVServerAgentByName(string name, out IHyperVServerAgent hyperVServerAgent);
        /// <summary>
        /// Ties the update to one snapshot set and takes the agent descriptor along with the volume
        /// names.
        /// </summary>
        void UpdateProtectedFiles(Guid snapshotSetId, VolumeNameCollection volumeNames, AgentDescriptor agentDescriptor);
        ICollection<IHyperVServerAgent> ActiveClusterNodes { get; }
        IHyperVClusterTransferAgentClient TransferAgentClient { get; }
        /// <summary>
        /// The protected nodes are returned as a List, while the active nodes are an ICollection.
        /// </summary>
        List<IHyperVServerAgent> ProtectedClusterNodes { get; }
        IHyperVVirtualMachineAgentClient GetHyperVVirtualMachineAgentClient(Guid virtualMachineId);
        HyperVVirtualMachineSummary GetHyperVVirtualMachineSummary(Guid virtualMachineId);
        IEnumerable<Guid> GetSharedDisksOwners(VolumeNameCollection volumeNames);
        /// <summary>
        /// Pausing returns a PauseResumeProtectionResult, unlike ResumeProtection on this
        /// interface, which returns nothing.
        /// </summary>
        PauseResumeProtectionResult PauseProtection(VolumeNameCollection volumeNames);
        ClusterNodeCollection GetClusterNodesRequiredForProtect();
        HyperVVirtualMachineSummary GetSharedVhdxVirtualMachineSummary(IEnumerable<Guid> sharedVhdxOwners);
        VolumesCollection GetVolumesFromSharedVhdx();
        /// <summary>
        /// The disk is named by its path, not by a volume name. keepTrackingChanges travels with
        /// the removal.
        /// </summary>
        void RemoveSharedDiskFromProtectionConfiguration(string virtualDiskPath, bool keepTrackingChanges);
        /// <summary>
        /// The cancellation token comes first, ahead of the summaries to sync.
        /// </summary>
        void SyncVirtualMachineProtectionSettings(CancellationToken cancellationToken, HyperVVirtualMachineSummaryCollection virtualMachines);
        void ProtectVirtualMachineVolumes(VolumeNameCollection volumeNames, IEnumerable<Guid> sharedVhdxOwners);
    }
}
