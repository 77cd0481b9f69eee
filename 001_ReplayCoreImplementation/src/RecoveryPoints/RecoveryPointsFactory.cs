/*
 * Builds recovery points for an agent, repository and creation time, handing each one the agents
 * provider and white-labeling service this factory was given.
 */
namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Creates <see cref="RecoveryPoint"/> objects.
    /// </summary>
    public class RecoveryPointsFactory : IRecoveryPointsFactory
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;

        public RecoveryPointsFactory(IAgentsProvider agentsProvider, IWhiteLabelingService whiteLabelingService)
        {
            _agentsProvider = agentsProvider;
            _whiteLabelingService = whiteLabelingService;
        }

        /// <summary>
        /// Each call returns a new object and checks nothing, so two calls with the same arguments
        /// give two distinct recovery points.
        /// </summary>
        public IRecoveryPoint Create(Guid agentId, Guid repositoryId, DateTime createTimestamp)
        {
            return new RecoveryPoint(agentId, repositoryId, createTimestamp, _agentsProvider, _whiteLabelingService);
        }
    }
}
