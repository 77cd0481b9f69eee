/*
 * Checks that the repository chosen for a transfer request exists, is usable and can accept
 * transfers. The repository id comes from the storage configuration that the config-reading helper
 * selects for the request. The checks run in a fixed order: the repository must be known, it must
 * be mounted and pass the maintenance manager's check, and it must not be replication-only. The
 * first check that fails throws, so only one reason is reported.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Validation;
using SafeFormatter = Replay.Localization.Base.Contracts.SafeFormatter;

namespace Replay.Core.Implementation.Transfer.Validation.Implementation
{
    public sealed class TransferRepositoryValidator : TransferRequestValidatorBase
    {
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IConfigReadingHelperFactory _configReadingHelperFactory;
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;

        public TransferRepositoryValidator(
            TransferRequest request,
            IAgentsProvider agentsProvider,
            IRepositoriesProvider repositoriesProvider,
            IConfigReadingHelperFactory configReadingHelperFactory,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager)
            : base(request, agentsProvider)
        {
            _repositoriesProvider = repositoriesProvider;
            _configReadingHelperFactory = configReadingHelperFactory;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
        }

        public override void Validate()
        {
            // The configuration helper is built for this specific request, so its settings decide
            // the target repository rather than any stored field.
            Guid repositoryId = _configReadingHelperFactory.CreateFor(Request).SelectStorageConfiguration().RepositoryId;

            if (!_repositoriesProvider.AllRepositories.TryGetValue(repositoryId, out var repository))
            {
                // For the message, the agent's display name is used when the agent is known, and
                // its id as text otherwise.
                string agentName = AgentsProvider.AllKnownAgents.TryGetValue(Request.AgentId, out IAgent? existingAgent)
                                   ? existingAgent.DisplayName
                                   : Request.AgentId.ToString();

                string message = SafeFormatter.Format(
                    TransferLocalization.Culture,
                    TransferLocalization.AgentDoesnotHaveRepositoryExceptionMessage,
                    agentName);

                Logger.Error(
                    @"The protected machine {0} does not have a valid reachable repository",
                    agentName);

                throw new RepositoryUnavailableException(message);
            }

            // This throws when the status is anything other than Mounted, or when
            // IsRepositoryMaintained returns false for the repository.
            if (repository.Status != RepositoryStatus.Mounted ||
                !_repositoriesMaintenanceManager.IsRepositoryMaintained(repositoryId))
            {
                Logger.Error(
                    @"The repository {0} is not mounted or under maintenance",
                    repository.Name);

                throw new RepositoryUnavailableException(TransferLocalization.TheRepositoryIsNotMounted);
            }

            // A repository that only receives replicated data is rejected even when it is mounted.
            if (repository.IsReplicationOnly)
            {
                string message = SafeFormatter.Format(
                    TransferLocalization.Culture,
                    TransferLocalization.TransferToReplicationOnlyRepositoryIsNotAllowed,
                    repository.Name);

                throw new ReplicationOnlyRepositoryException(message);
            }
        }
    }
}
