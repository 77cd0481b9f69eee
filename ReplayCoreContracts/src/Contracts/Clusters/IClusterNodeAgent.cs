using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Clusters
{
    public interface IClusterNodeAgent : IProtectedAgent
    {
        AgentMetadata GetCluster(CancellationToken cancellationToken);
        AgentSummaryMetadata GetClusterSummary(CancellationToken cancellationToken);
        void DeleteNode(bool deleteRecoveryPoints);
    }
}
