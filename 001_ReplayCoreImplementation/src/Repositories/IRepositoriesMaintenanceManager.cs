using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ParallelExtensionsExtras.Extensions;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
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

        void WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan syncTimeout);

        void SetMaintenanceRepositoryFinished(Guid repositoryId);

        void SetMaintenanceRepositoryStarted(Guid repositoryId);

        void SetAllO3ERepositoriesInitialized();

        void SetExpectingO3ERepositories(bool repositoriesPresent);

        RepositoryMaintenanceState GetRepositoryMaintenanceState(Guid repoId);
    }
}
