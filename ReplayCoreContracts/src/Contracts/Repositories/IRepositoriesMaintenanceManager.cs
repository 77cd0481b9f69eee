/*
 * Tracks, by repository or agent id, whether a repository is being maintained or is done, and lets
 * callers block until maintenance finishes. The Set methods feed the state in: each repository's
 * start and finish, whether O3E and DVM repositories are expected, and when every repository of
 * each kind is initialized.
 */
using System;

namespace Replay.Core.Contracts.Repositories
{
    public interface IRepositoriesMaintenanceManager
    {
        event EventHandler<RepositoryMaintainedEventArgs> RepositoryMaintained;

        bool IsRepositoryMaintained(Guid repositoryId);

        bool IsRepositoryMaintaining(Guid repositoryId);

        bool IsAgentRepositoryMaintained(Guid agentId);

        void WaitRepositoryMaintenanceFinished(Guid repositoryId);

        void WaitAgentRepositoryMaintenanceFinished(Guid agentId);

        void WaitForMaintenanceOfAllRepositoriesFinished();

        /// <summary>
        /// Same wait as the overload above, but bounded by syncTimeout.
        /// </summary>
        void WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan syncTimeout);

        void SetMaintenanceRepositoryFinished(Guid repositoryId);

        void SetMaintenanceRepositoryStarted(Guid repositoryId);

        void SetAllO3ERepositoriesInitialized();

        void SetExpectingO3ERepositories(bool repositoriesPresent);

        void SetAllDvmRepositoriesInitialized();

        void SetExpectingDvmRepositories(bool repositoriesPresent);

        void DeleteRepositoryMaintenanceEvent(Guid repositoryId);

        RepositoryMaintenanceState GetRepositoryMaintenanceState(Guid repoId);
    }
}
