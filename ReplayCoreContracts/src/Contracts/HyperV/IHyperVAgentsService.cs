/*
 * Adds, checks and removes the agents of Hyper-V hosts, clusters, virtual machines and related SMB
 * servers. Some operations return the created agent or an add or delete response, while several
 * return only a Guid. Apart from StartAddHyperVServerAgentJob, the Guid-returning operations take
 * the parent agent id as a string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.RelatedServers;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Adds, validates and removes the agents of Hyper-V hosts, clusters, their virtual machines and
    /// the SMB servers related to them.
    /// </summary>
    public interface IHyperVAgentsService
    {
        /// <summary>
        /// Checks a host descriptor and returns only a bool. The token lets a long check be
        /// stopped.
        /// </summary>
        bool ValidateHyperVAgents(AgentDescriptor hyperVServerDescriptor, CancellationToken cancellationToken);

        Guid StartAddHyperVServerAgentJob(AddHyperVServerRequest request);

        IHyperVServerAgent AddHyperVServerAgent(AddAgentRequest request);

        void ValidateHyperVVirtualMachineRequest(AddAgentRequest request);

        Guid AddHyperVVirtualMachineAgents(string hyperVServerAgentId, AddAgentRequestCollection virtualMachinesRequest);

        /// <summary>
        /// Takes a ProtectSmbServer delegate, so the caller decides how a needed SMB server gets
        /// protected while the virtual machine agent is added.
        /// </summary>
        IHyperVVirtualMachineAgent AddHyperVVirtualMachineAgent(IHyperVServerAgent hyperVServerAgent, AddAgentRequest request, HyperVVirtualMachineSummary virtualMachineSummary, ProtectSmbServer protectSmbServerIfNeededDelegate);

        void CreateAgentsForClusterNodes(IHyperVServerAgent hyperVServerAgent, AddAgentRequest request, IEnumerable<ClusterNode> nodesToProtect);

        /// <summary>
        /// summary defaults to null, so callers may pass a HyperVServerSummary they already hold or
        /// omit it.
        /// </summary>
        IEnumerable<ClusterNode> GetUnprotectedClusterNodes(IHyperVServerAgent hyperVServerAgent, HyperVServerSummary summary = null);

        /// <summary>
        /// SMB servers are named by host name and tied to the related agent, whose id is given as a
        /// string.
        /// </summary>
        AddAgentsResponse AddSmbAgents(string relatedAgentId, StringCollection smbHostNames, CancellationToken cancellationToken);

        DeleteAgentsResponse DeleteSmbAgents(StringCollection smbServerAgentIds);

        Guid AddUnprotectedHyperVClusterNodes(string hyperVClusterAgentId);

        Guid ProtectSharedVirtualDisks(string hyperVClusterAgentId, HyperVSharedVhdxCollection sharedVirtualDisks);

        /// <summary>
        /// keepTrackingChanges has the same meaning as in
        /// IHyperVClusterAgent.RemoveSharedDiskFromProtectionConfiguration.
        /// </summary>
        Guid RemoveSharedVirtualDisks(string hyperVClusterAgentId, HyperVSharedVhdxCollection sharedVirtualDisks, bool keepTrackingChanges);

        HyperVVirtualMachinesRelatedServers GetHyperVServerRelatedServers(RelatedServersRequest request);

        HyperVVirtualMachineRelatedServers GetHyperVVirtualMachineRelatedServers(RelatedServersRequest request);
    }
}
