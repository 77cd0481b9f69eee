/*
 * Builds repository retrievers that share the agent provider and recovery points provider passed
 * in at construction; each Create call returns a new retriever over those same two providers.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public sealed class BackgroundJobRepositoriesRetrieverFactory : IBackgroundJobRepositoriesRetrieverFactory
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IAgentsRecoveryPointsProvider _agentsRecoveryPointsProvider;

        public BackgroundJobRepositoriesRetrieverFactory(IAgentsProvider agentsProvider, IAgentsRecoveryPointsProvider agentsRecoveryPointsProvider)
        {
            _agentsProvider = agentsProvider;
            _agentsRecoveryPointsProvider = agentsRecoveryPointsProvider;
        }

        /// <summary>
        /// A new instance per call; the retriever keeps no state beyond the two providers, so every
        /// instance behaves alike.
        /// </summary>
        public IBackgroundJobRepositoriesRetriever Create()
        {
            return new BackgroundJobRepositoriesRetriever(_agentsProvider, _agentsRecoveryPointsProvider);
        }
    }
}
