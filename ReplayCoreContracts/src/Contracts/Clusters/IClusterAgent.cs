using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Clusters
{
    public interface IClusterAgent : IProtectedAgent
    {
        string ClusterName { get; }
        ICollection<IClusterNodeAgent> ClusterNodeAgents { get; }
        IClusterNodeAgent GetFirstReachableNode();
        IAgentClient GetAgentClient();
        void AddNode(IClusterNodeAgent clusterNodeAgent);
        void Repair(AgentDescriptor agentDescriptor);
    }
}
