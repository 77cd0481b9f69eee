using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Clusters
{
    public interface IClusterAgentsService
    {
        ClusterPairingCheckResult ValidateClusterProtectionAbility(AgentDescriptor agentDescriptor, CancellationToken cancellationToken);
        IClusterAgent AddClusterAgent(AddClusterRequest request, CancellationToken cancellationToken);
        IClusterNodeAgent AddClusterNodeAgent(IClusterAgent clusterAgent, AgentDescriptor agentDescriptor, AgentProtectionConfiguration protectionConfig, bool isTransferEncrypted);
        IProtectedAgent ConvertClusterNodeToAgent(IClusterNodeAgent clusterNodeAgent);
        IClusterNodeAgent ConvertAgentToClusterNode(IProtectedAgent protectedAgent);
        IEnumerable<Guid> GetRecommendedClusterRepositoryIds(Guid clusterAgentId);
    }
}
