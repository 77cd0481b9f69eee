namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// What the recovery points tell of the agents they were taken of.
    /// </summary>
    public interface IAgentsRecoveryPointsProvider
    {
        /// <summary>
        /// Gets what the recovery points of the agent amount to; <paramref name="includeReplicated"/> counts those of its replica too.
        /// </summary>
        AgentRecoveryPointsInfo GetAgentRecoveryPointsInfo(Guid agentId, bool includeReplicated = true);

        /// <summary>
        /// Gets the same for every agent that has recovery points.
        /// </summary>
        IEnumerable<AgentRecoveryPointsInfo> GetAgentsRecoveryPointsInfo(bool includeReplicated, bool includeRecoveryPointsOnly);

        /// <summary>
        /// Gets the same for the agents that are not protected any more but have recovery points.
        /// </summary>
        IEnumerable<AgentRecoveryPointsInfo> GetRecoveryPointsOnlyAgentsRecoveryPointsInfo();

        AgentRecoveryPointsDetails GetAgentRecoveryPointDetails(AgentRecoveryPointsInfo recoveryPointsInfo, bool includeApplicationChecks);

        /// <summary>
        /// Gets the repository that holds the recovery points of the agent, or null.
        /// </summary>
        IRepository GetAgentRepository(Guid agentId);

        /// <summary>
        /// Gets the metadata of the agent stored with its newest recovery point, or null.
        /// </summary>
        AgentMetadata GetLatestMetadataFromRecoveryPoints(Guid agentId, bool includeHidden);
    }
}
