/*
 * Builds the validator for one transfer request. It keeps the providers and managers it was given,
 * and reads the service host's shutdown token once in the constructor. For each request it always
 * creates a repository validator. It then adds a cluster validator if the agent is listed among
 * the cluster agents, or a protected-agent validator otherwise. Combine joins the two into the
 * single ValidatorBase that is returned. Since validators store the request they were built with,
 * a new set is made for each call.
 */
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Transfer.Validation.Contracts;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Transfer.Validation.Implementation
{
    /// <inheritdoc />
    public sealed class TransferRequestValidatorFactory : ITransferRequestValidatorFactory
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        private readonly IConfigReadingHelperFactory _configReadingHelperFactory;
        private readonly IEventGenerator _eventGenerator;
        private readonly ICommonMetadataService _commonMetadataService;
        private readonly CancellationToken _shutdownCancellationToken;

        public TransferRequestValidatorFactory(
            IAgentsProvider agentsProvider,
            IRepositoriesProvider repositoriesProvider,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IConfigReadingHelperFactory configReadingHelperFactory,
            IEventGenerator eventGenerator,
            IServicesContainer servicesContainer,
            ICommonMetadataService commonMetadataService)
        {
            _agentsProvider = agentsProvider;
            _repositoriesProvider = repositoriesProvider;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            _configReadingHelperFactory = configReadingHelperFactory;
            _eventGenerator = eventGenerator;
            // Stored as a field so every validator created later receives the same shutdown token.
            _shutdownCancellationToken = servicesContainer.ShutdownCancellationToken;
            _commonMetadataService = commonMetadataService;
        }

        /// <inheritdoc />
        public ValidatorBase CreateValidator(TransferRequest request)
        {
            // Cluster membership is checked in ClusterAgents only; any agent not listed there gets
            // the protected-agent validator.
            bool isClusterAgent = _agentsProvider.ClusterAgents.ContainsKey(request.AgentId);

            var repositoryValidator = new TransferRepositoryValidator(
                request,
                _agentsProvider,
                _repositoriesProvider,
                _configReadingHelperFactory,
                _repositoriesMaintenanceManager);

            ValidatorBase validator = isClusterAgent
                                          ? CreateClusterValidator(request)
                                          : CreateProtectedAgentValidator(request);

            // Both validators share one request object, so the volume trimming done by the
            // protected-agent validator applies to that shared request.
            return repositoryValidator.Combine(validator);
        }

        private ValidatorBase CreateClusterValidator(TransferRequest request)
        {
            return new ClusterTransferValidator(request, _agentsProvider, _eventGenerator, _shutdownCancellationToken);
        }

        private ValidatorBase CreateProtectedAgentValidator(TransferRequest request)
        {
            return new ProtectedAgentTransferValidator(
                request,
                _agentsProvider,
                _commonMetadataService,
                _eventGenerator,
                _shutdownCancellationToken);
        }
    }
}
